/*
 * Handlers for the main window's folder and clipboard commands. They copy message text, start a
 * draft addressed to picked contacts, and empty, export, create, rename or delete folders. Each
 * handler reads the view model's current account, folder or message, asks the user through Dialogs
 * or a picker, then acts on the store. Handlers that change the folder set reload the folder tree
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caldabex.Core;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using MimeKit;
using Resources;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private async void AddAccountAsync()
    {
        await ShowAccountWindowAsync(null);
    }

    /// <summary>Copies the selected text of the message body.</summary>
    private async void CopySelectionAsync()
    {
        string sel = BodyText.SelectedText;
        // Nothing is copied when no text is selected or the window has no clipboard.
        if (!string.IsNullOrEmpty(sel) && Clipboard != null) await Clipboard.SetTextAsync(sel);
    }

    private async void CopyMessageAsync()
    {
        // Header and body are joined by a separator string, so only an opened message can be
        // copied.
        if (viewModel.CurrentMessage != null && Clipboard != null)
            await Clipboard.SetTextAsync(viewModel.ViewHeader + StringTable.GetString658() + viewModel.ViewBody);
    }

    private static string FormatMailbox(Contact contact) => new MailboxAddress(contact.Name, contact.Email).ToString();

    private async void ComposeToContactsAsync()
    {
        var contacts = await new ContactsWindow(viewModel.Store, StringTable.GetString657()).ShowDialog<List<Contact>?>(this);
        // A cancelled dialog returns null and an empty pick returns no contacts, so nothing is
        // composed in either case; HasAccounts sets the status text when no account can send.
        if (contacts == null || contacts.Count == 0 || !HasAccounts()) return;
        // The current account is used when it can send, otherwise the first account that can;
        // HasAccounts has just ensured one exists, so First does not throw.
        Account from = viewModel.CurrentAccount is { CanSend: true } current
            ? current : viewModel.Accounts.First(a => a.CanSend);
        Draft draft = Compose.New(from);
        // Each contact becomes a MailboxAddress string holding its name and address.
        draft.To = string.Join(StringTable.GetString259(), contacts.Select(FormatMailbox));
        new ComposeWindow(viewModel, draft, null, 0L).Show(this);
    }

    private async void DeleteAndOpenNextAsync()
    {
        await DeleteSelectedAsync(1);
    }

    private async void EmptyFolderAsync()
    {
        Folder? folder = viewModel.CurrentFolder;
        if (folder == null)
            return;
        // Trash gets a different closing text in the confirmation than other folders.
        string message = folder.Kind == FolderKind.Trash
            ? StringTable.GetString659() + folder.DisplayName + StringTable.GetString661()
            : StringTable.GetString659() + folder.DisplayName + StringTable.GetString660();
        if (await Dialogs.Confirm(this, StringTable.GetString662(), message, StringTable.GetString115()))
            viewModel.EmptyFolder(folder);
    }

    private async void ExportFolderAsync()
    {
        Folder? folder = viewModel.CurrentFolder;
        if (folder == null)
        {
            viewModel.Status = StringTable.GetString663();
            return;
        }

        var options = new FilePickerSaveOptions
        {
            Title = StringTable.GetString664(),
            SuggestedFileName = MakeSafeFileName(folder.DisplayName) + StringTable.GetString665(),
            FileTypeChoices = [MessageFileType],
        };
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(options);
        // A cancelled picker gives a null file, and a file without a local path gives a null path;
        // either way nothing is exported.
        string? path = file?.TryGetLocalPath();
        if (path != null) await viewModel.ExportFolderAsync(folder, path);
    }

    private async void CreateFolderAsync()
    {
        Account? account = viewModel.CurrentAccount;
        if (account == null) return;
        string? name = await Dialogs.Prompt(this, StringTable.GetString668(), StringTable.GetString669(), StringTable.M());
        if (name == null) return;
        // Names are compared exactly with ==, so a name differing only in case is allowed.
        if (viewModel.FoldersOf(account.Id).Any(f => f.Name == name))
        {
            await Dialogs.Info(this, StringTable.GetString668(), StringTable.GetString670());
            return;
        }

        Folder folder = viewModel.Store.EnsureFolder(account.Id, name, null, FolderKind.Normal);
        // Passing the new folder's id lets the reloaded tree select it.
        viewModel.ReloadTree(folder.Id);
    }

    private async void RenameFolderAsync()
    {
        Folder? folder = await GetSelectedUserFolderAsync(StringTable.GetString671());
        if (folder == null) return;
        string? name = await Dialogs.Prompt(this, StringTable.GetString671(), StringTable.GetString669(), folder.Name);
        // A cancelled prompt or an unchanged name ends the rename without touching the store.
        if (name == null || name == folder.Name) return;
        if (viewModel.FoldersOf(folder.AccountId).Any(f => f.Name == name))
        {
            await Dialogs.Info(this, StringTable.GetString671(), StringTable.GetString670());
            return;
        }

        viewModel.Store.RenameFolder(folder.Id, name);
        viewModel.ReloadTree(folder.Id);
    }

    private async void DeleteFolderAsync()
    {
        Folder? folder = await GetSelectedUserFolderAsync(StringTable.GetString666());
        if (folder == null) return;
        if (!await Dialogs.Confirm(this, StringTable.GetString666(),
                StringTable.GetString659() + folder.Name + StringTable.GetString667(), StringTable.GetString115())) return;

        viewModel.Store.DeleteFolder(folder.Id);
        // No id is passed because the deleted folder can no longer be selected.
        viewModel.ReloadTree();
    }
}
