/*
 * Handlers for the Tools menu read state from the shared viewModel and either change it directly
 * or pass the work to dialog and window helpers elsewhere in the class. The font handler builds
 * its dialog in code and writes the chosen font back only on OK, then reapplies it. Several
 * handlers first check for a current account or a selected message and otherwise do nothing or
 * report it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private async void OnFont(object? sender, RoutedEventArgs e)
    {
        var fonts = Avalonia.Media.FontManager.Current.SystemFonts
            .Select(f => f.Name).OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        // The entry at index 0 is also the fallback selection below and the value stored when
        // nothing is selected, so all three uses must stay the same string.
        fonts.Insert(0, StringTable.GetString631());
        var picker = new ComboBox { ItemsSource = fonts, SelectedItem = fonts.Contains(viewModel.ViewFont) ? viewModel.ViewFont : StringTable.GetString631(),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, MaxDropDownHeight = 320 };
        var size = new NumericUpDown { Minimum = 8, Maximum = 36, Increment = 1, Value = (decimal)viewModel.ViewFontSize, FormatString = StringTable.GetString493() };
        var ok = new Button { Content = StringTable.OK(), MinWidth = 88, IsDefault = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var cancel = new Button { Content = StringTable.Cancel(), MinWidth = 88, IsCancel = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var win = new Window { Title = StringTable.GetString672(), Width = 360, SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 6, Children = {
                new TextBlock { Text = StringTable.GetString673() }, picker,
                new TextBlock { Text = StringTable.GetString674() }, size,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Avalonia.Thickness(0, 10, 0, 0), Children = { ok, cancel } } } } };
        // The view model changes only here; Cancel or closing the window leaves font and size as
        // they were.
        ok.Click += (_, _) =>
        {
            viewModel.ViewFont = picker.SelectedItem as string ?? StringTable.GetString631();
            // A cleared box gives a null Value, which falls back to 14; the step of 1 keeps the
            // value whole, so the int cast loses nothing.
            viewModel.ViewFontSize = (int)(size.Value ?? 14);
            ApplyBodyFont();
            win.Close();
        };
        cancel.Click += (_, _) => win.Close();
        await win.ShowDialog(this);
    }

    private async void OnCreateRule(object? sender, RoutedEventArgs e)
    {
        var msg = viewModel.SelectedMessage;
        // Uses the first account whose Matches accepts the message's folder path; with no
        // selection or no match, no dialog opens.
        var acct = msg is null ? null : viewModel.Accounts.FirstOrDefault(a => a.Matches(msg.FolderPath));
        // msg! holds because acct is set only when msg was not null.
        if (acct is not null) await ShowRuleDialogAsync(acct, (RuleField.From, msg!.Header.FromAddress));
    }

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (viewModel.CurrentAccount is null) { await Dialogs.Info(this, StringTable.GetString675(), StringTable.GetString676()); return; }
        var dlg = new FilePickerOpenOptions
        {
            Title = StringTable.GetString677(), AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType(StringTable.GetString678()) { Patterns = new[] { "*.eml", "*.mbox", "*.msg" } }, FilePickerFileTypes.All }
        };
        var files = await StorageProvider.OpenFilePickerAsync(dlg);
        // OfType drops any null path; a cancelled picker gives an empty list, so ImportAsync is
        // not called.
        var paths = files.Select(f => f.Path.LocalPath).OfType<string>().ToList();
        if (paths.Count > 0) await viewModel.ImportAsync(paths);
    }

    private async void OnDataFileInfo(object? sender, RoutedEventArgs e)
    {
        // Info is awaited, so the data folder opens only after this dialog is dismissed.
        await Dialogs.Info(this, StringTable.GetString679(), StringTable.GetString680() + keyMap.FilePath + StringTable.GetString681());
        OnOpenDataFolderClicked(sender, e);
    }

    private async void OnLicenseClicked(object? sender, RoutedEventArgs e) => await ShowLicenseWindowAsync();

    /// <summary>
    /// The two check handlers differ only in the first flag passed to ReceiveAsync.
    /// </summary>
    private async void OnCheckMail(object? sender, RoutedEventArgs e) => await viewModel.ReceiveAsync(true, false);

    private async void OnCheckNewMail(object? sender, RoutedEventArgs e) => await viewModel.ReceiveAsync(false, false);

    private async void OnMigrationClicked(object? sender, RoutedEventArgs e)
    {
        var acc = viewModel.CurrentAccount;
        // Accounts that cannot send, or whose address ends with the string-table suffix (ignoring
        // case), are silently skipped.
        if (acc is null || !acc.CanSend || acc.Email.EndsWith(StringTable.GetString682(), StringComparison.OrdinalIgnoreCase)) return;
        if (!await Dialogs.Confirm(this, StringTable.GetString435(), StringTable.GetString683() + acc.Email + StringTable.GetString684(), StringTable.GetString685())) return;
        await ShowMigrationWindowAsync(acc);
    }

    private async void OnDeleteThreadClicked(object? sender, RoutedEventArgs e)
    {
        // The whole thread of the selected message is deleted, not just that message.
        if (viewModel.SelectedMessage is not null) await DeleteRowsAsync(viewModel.ThreadOf(viewModel.SelectedMessage), 1);
    }

    private async void OnEditRules(object? sender, RoutedEventArgs e)
    {
        // Without a current account the rule editor stays closed and only the status text changes.
        if (viewModel.CurrentAccount is not null) await ShowRuleDialogAsync(viewModel.CurrentAccount, null); else viewModel.Status = StringTable.GetString691();
    }
}
