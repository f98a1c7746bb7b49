/*
 * Handles the main window's account, license, deletion, backup, restore and attachment actions,
 * most of them through a modal dialog or file picker followed by calls into the view model and its
 * store. A nested handler class holds the window and view model references, so events from the
 * window and view model can reach the window's list, body and font refresh routines. Two small
 * nested classes carry a file path into work that runs under Task.Run, off the UI thread. Results
 * that need no dialog are shown through the view model's Status text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MimeKit;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both fields must be set before any handler runs, because every handler uses Owner and two of
    /// them also read ViewModel.
    /// </summary>
    private sealed class WindowEventHandlers
    {
        public MainWindow Owner;
        public MainViewModel ViewModel;

        internal void OnListContextMenuOpening(object? sender, CancelEventArgs e)
        {
            Owner.RebuildMoveMenu();
        }

        internal void OnScrollRequested(MessageRow row)
        {
            // Posted at Background priority, so the scroll runs after higher-priority queued work
            // instead of inside the event that asked for it.
            Dispatcher.UIThread.Post(() => Owner.MessageList.ScrollIntoView(row), DispatcherPriority.Background);
        }

        /// <summary>
        /// Checks the changed property name against string-table entries; the first group that
        /// matches runs its refresh and returns, so each notification starts at most one action.
        /// </summary>
        internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            string? name = e.PropertyName;
            if (name == StringTable.GetString522() || name == StringTable.GetString521())
            {
                Owner.RefreshBody();
                return;
            }
            if (name == StringTable.GetString523() || name == StringTable.GetString524())
            {
                Owner.ApplyBodyFont();
                return;
            }
            if (name == StringTable.GetString533())
            {
                // SelectedMessage is null when nothing is selected, and then no scroll is
                // attempted.
                if (ViewModel.SelectedMessage != null)
                    Owner.MessageList.ScrollIntoView(ViewModel.SelectedMessage);
            }
        }

        internal void OnTrialExpiredNotice()
        {
            // Posted to the UI thread, so CheckTrial runs there even when the notice comes from
            // another thread.
            Dispatcher.UIThread.Post(Owner.CheckTrial);
        }

        /// <summary>
        /// With no accounts the migration window opens without an account; otherwise a receive
        /// starts with both flags true, while the receives after the dialogs pass false as the
        /// second flag.
        /// </summary>
        internal async void OnOpened(object? sender, EventArgs e)
        {
            Owner.RecheckLicenseAsync();
            if (ViewModel.Accounts.Count == 0)
                await Owner.ShowMigrationWindowAsync(null);
            else
                await ViewModel.ReceiveAsync(true, true);
        }
    }

    /// <summary>
    /// Holding the window and path lets the backup go to Task.Run as a parameterless delegate; Run
    /// reaches the store on the worker thread.
    /// </summary>
    private sealed class DatabaseBackup
    {
        public MainWindow Owner;
        public string Path;

        internal void Run()
        {
            Owner.viewModel.Store.BackupTo(Path);
        }
    }

    private sealed class BackupFileCheck
    {
        public string Path;

        internal bool IsBackup() => MailStore.IsBackupFile(Path);
    }

    private async Task RecheckLicenseAsync()
    {
        // Counts are refreshed and the license dialog is shown only when RecheckAsync returns
        // true; on false nothing visible happens.
        if (await viewModel.License.RecheckAsync(DateTimeOffset.Now))
        {
            viewModel.RefreshCounts();
            await Dialogs.Info(this, StringTable.LicenseTitle(), StringTable.GetString632());
        }
    }

    /// <summary>
    /// An empty list returns before any dialog. Confirmation is asked only when at least one row is
    /// in the trash. For example, with 3 rows of which one is trashed, the prompt starts with "3",
    /// and cancelling leaves all 3 rows in place.
    /// </summary>
    private async Task DeleteRowsAsync(List<MessageRow> rows, int mode)
    {
        if (rows.Count == 0)
            return;
        if (rows.Any(viewModel.IsInTrash)
            && !await Dialogs.Confirm(this, StringTable.DeleteLabel(), $"{rows.Count}{StringTable.GetString633()}", StringTable.DeleteLabel()))
            return;
        viewModel.Delete(rows, mode);
    }

    private async Task DeleteSelectedAsync(int mode)
    {
        await DeleteRowsAsync(SelectedMessages(), mode);
    }

    private async Task ShowAccountWindowAsync(Account? account)
    {
        var dialog = new AccountWindow(viewModel.Store, account);
        // On a true dialog result the tree is reloaded and a receive is started; otherwise nothing
        // changes.
        if (await dialog.ShowDialog<bool>(this))
        {
            viewModel.ReloadTree(null);
            await viewModel.ReceiveAsync(true, false);
        }
    }

    private async Task ShowMigrationWindowAsync(Account? account)
    {
        // The tree is reloaded whether or not the migration window reports a save; when nothing
        // was saved and there are still no accounts, the status line is set instead of receiving.
        bool saved = await new MigrationWindow(viewModel.Store, account).ShowDialog<bool>(this);
        viewModel.ReloadTree(null);
        if (saved)
            await viewModel.ReceiveAsync(true, false);
        else if (viewModel.Accounts.Count == 0)
            viewModel.Status = StringTable.GetString634();
    }

    private async void OnAboutClicked(object? sender, RoutedEventArgs e)
    {
        await Dialogs.Info(this, StringTable.GetString635(),
            $"{StringTable.GetString636()}{typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}{StringTable.GetString637()}{viewModel.LicenseSummary()}{StringTable.GetString638()}{viewModel.Store.DataDir}");
    }

    private async void OnDeleteAccountClicked(object? sender, RoutedEventArgs e)
    {
        Account? account = viewModel.CurrentAccount;
        if (account == null)
            return;
        if (!await Dialogs.Confirm(this, StringTable.DeleteAccountTitle(),
                $"{StringTable.GetString639()}{account}{StringTable.GetString640()}", StringTable.GetString641()))
            return;
        viewModel.Store.DeleteAccount(account.Id);
        viewModel.ReloadTree(null);
    }

    private async void OnAccountSettingsClicked(object? sender, RoutedEventArgs e)
    {
        Account? account = viewModel.CurrentAccount;
        if (account != null)
            await ShowAccountWindowAsync(account);
        else
            await ShowAccountWindowAsync(null);
    }

    // Writes a copy of the database to a file the user picks.
    private async void OnBackupClicked(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = MailStore.DbFileName });
        // A cancelled picker gives a null file, and an item with no local path gives null; either
        // way no backup is made.
        string? path = file?.TryGetLocalPath();
        if (path == null) return;
        // The status text is set only after the thread-pool backup completes.
        await Task.Run(new DatabaseBackup { Owner = this, Path = path }.Run);
        viewModel.Status = StringTable.BackupSaved() + path;
    }

    // Stages a picked backup; the store swaps it in at the next start.
    private async void OnRestoreClicked(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions());
        // Only the first picked file is used; an empty selection gives null and returns.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;
        // The file check runs off the UI thread; an invalid file shows a message, and nothing is
        // scheduled.
        if (!await Task.Run(new BackupFileCheck { Path = path }.IsBackup))
        {
            await Dialogs.Info(this, StringTable.RestoreTitle(), StringTable.RestoreInvalid());
            return;
        }
        viewModel.Store.ScheduleRestore(path);
        await Dialogs.Info(this, StringTable.RestoreTitle(), StringTable.RestoreScheduled());
    }

    // Saves the clicked attachment's decoded content to a file the user picks.
    private async void OnSaveAttachmentClicked(object? sender, RoutedEventArgs e)
    {
        // The click is ignored unless the sender's DataContext is an AttachmentItem.
        if ((sender as Control)?.DataContext is not AttachmentItem item) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = MakeSafeFileName(item.Name) });
        if (file == null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            // A MimePart writes its content with the transfer encoding removed, and a MessagePart
            // writes the whole embedded message. Any other entity leaves the created file empty.
            if (item.Entity is MimePart { Content: { } content }) await content.DecodeToAsync(stream);
            else if (item.Entity is MessagePart { Message: { } message }) await message.WriteToAsync(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and shown in the status line.
            viewModel.Status = ex.Message;
        }
    }
}
