/*
 * Runs the main window's view commands. RunViewShortcutAsync compares a command string against
 * string-table entries in order and runs the first match: it moves focus, scrolls the reader, or
 * calls view-model operations. Scrolling goes to the HTML view through script calls when
 * IsHtmlShown is true, and to ReaderScroller otherwise. The dialog helpers wait for modal windows
 * and then refresh view-model state, and CheckTrial offers the license window once the trial has
 * expired.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Caldabex.Core;
using StringTable = Resources.StringTable;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private async void OnTemplatesClicked(object? sender, RoutedEventArgs e)
    {
        await new TemplatesWindow(viewModel.Store, null).ShowDialog(this);
    }

    private async Task ShowLicenseWindowAsync()
    {
        await new LicenseWindow(viewModel).ShowDialog(this);
        // Counts are refreshed after the license dialog closes, whatever way it was closed.
        viewModel.RefreshCounts();
    }

    private async Task ShowRuleDialogAsync(Account account, (RuleField, string)? initialRule)
    {
        // The tree and message list are reloaded only when the rules dialog returns true. A dialog
        // closed without a result gives default false, so nothing is reloaded.
        if (await new RulesWindow(viewModel.Store, account, initialRule).ShowDialog<bool>(this))
        {
            viewModel.ReloadTree(null);
            viewModel.ForceReload(null);
        }
    }

    private async Task<Folder?> GetSelectedUserFolderAsync(string message)
    {
        var folder = viewModel.CurrentFolder;
        // Only a selected user folder (kind Normal) with no server path is accepted. Anything else,
        // including no selection, shows the message and yields null.
        if (folder is not null && folder.ServerPath is null && folder.Kind == FolderKind.Normal)
            return folder;
        await Dialogs.Info(this, message, StringTable.GetString693());
        return null;
    }

    private async Task RunViewShortcutAsync(string command)
    {
        // Commands are matched by string equality against each table entry in turn, and a command
        // that matches none does nothing. When OpenDraftWindow returns true, focus is left where
        // that call put it.
        if (command == StringTable.bd())
        {
            if (OpenDraftWindow()) return;
            if (IsHtmlShown()) htmlView.Focus();
            else ReaderScroller.Focus();
        }
        else if (command == StringTable.CX())
        {
            if (IsHtmlShown()) htmlView.Focus();
            else ReaderScroller.Focus();
        }
        else if (command == StringTable.bF()) viewModel.MoveSelection(-1);
        else if (command == StringTable.bh()) viewModel.MoveSelection(1);
        else if (command == StringTable.bK()) viewModel.OpenNextUnread();
        else if (command == StringTable.bM())
        {
            // In the HTML view, the script result decides whether to move on. In the plain reader,
            // the next unread message opens when nothing is selected or the scroller is within 2
            // units of the bottom. For example, with extent 1000, viewport 400 and offset 599, the
            // check is 999 >= 998, so the next unread message opens instead of paging down.
            if (IsHtmlShown())
            {
                if (!await PageDownHtmlAsync()) viewModel.OpenNextUnread();
            }
            else if (viewModel.SelectedMessage is null
                     || ReaderScroller.Offset.Y + ReaderScroller.Viewport.Height >= ReaderScroller.Extent.Height - 2)
                viewModel.OpenNextUnread();
            else
                ReaderScroller.PageDown();
        }
        else if (command == StringTable.bn()) await DeleteSelectedAsync(0);
        else if (command == StringTable.bP()) await DeleteSelectedAsync(-1);
        else if (command == StringTable.bq()) await DeleteSelectedAsync(1);
        else if (command == StringTable.bs())
        {
            // The HTML branch hands scroll amounts to the page script. Here and in the branches
            // below, the paired values of opposite sign mirror the PageUp/PageDown,
            // LineUp/LineDown and LineLeft/LineRight calls of the plain reader.
            if (IsHtmlShown()) InvokeHtmlScroll(0, -0.9, 0, 0);
            else ReaderScroller.PageUp();
        }
        else if (command == StringTable.bU())
        {
            if (IsHtmlShown()) InvokeHtmlScroll(0, 0.9, 0, 0);
            else ReaderScroller.PageDown();
        }
        else if (command == StringTable.bv())
        {
            if (IsHtmlShown()) InvokeHtmlScroll(0, 0, 0, -1);
            else ReaderScroller.LineUp();
        }
        else if (command == StringTable.bX())
        {
            if (IsHtmlShown()) InvokeHtmlScroll(0, 0, 0, 1);
            else ReaderScroller.LineDown();
        }
        else if (command == StringTable.by())
        {
            if (IsHtmlShown()) InvokeHtmlScroll(0, 0, -1, 0);
            else ReaderScroller.LineLeft();
        }
        else if (command == StringTable.CA())
        {
            if (IsHtmlShown()) InvokeHtmlScroll(0, 0, 1, 0);
            else ReaderScroller.LineRight();
        }
        else if (command == StringTable.Cb()) viewModel.SetRead(SelectedMessages(), false);
        else if (command == StringTable.Cc()) viewModel.SetRead(SelectedMessages(), true);
        else if (command == StringTable.Cd()) viewModel.MarkAllRead();
        else if (command == StringTable.Ce()) OnShowHeadersClicked(null, null);
        else if (command == StringTable.CG()) OnSelectThreadClicked(null, null);
        else if (command == StringTable.CH()) OnDeleteThreadClicked(null, null!);
        else if (command == StringTable.Ci()) OnMarkThreadReadClicked(null, null);
        else if (command == StringTable.Cj()) viewModel.OpenThreadLeader(-1);
        else if (command == StringTable.CL()) viewModel.OpenThreadLeader(1);
        else if (command == StringTable.Cm()) OnNewMessageClicked(null, null);
        else if (command == StringTable.Cn()) ComposeReply(false);
        else if (command == StringTable.Co()) ComposeReply(true);
        else if (command == StringTable.Cp()) OnForwardClicked(null, null);
        else if (command == StringTable.Cq()) await viewModel.ReceiveAsync(false, false);
        else if (command == StringTable.CR()) await viewModel.ReceiveAsync(true, false);
        else if (command == StringTable.Cs()) OnCreateRule(null, null!);
        else if (command == StringTable.Ct()) OnShowToolbarClicked(null, null);
        else if (command == StringTable.CV()) FolderTree.Focus();
        else if (command == StringTable.CW()) MessageList.Focus();
        else if (command == StringTable.CY()) ToggleFocusMode();
    }

    /// <summary>
    /// Re-entry guard for CheckTrial. It is true only while CheckTrial awaits its notice or the
    /// license window, so a second call during that time returns at once.
    /// </summary>
    private bool isInitialized;

    private async void CheckTrial()
    {
        // Nothing is shown while the trial has not expired as of the current local time.
        if (isInitialized || !viewModel.License.IsTrialExpired(DateTimeOffset.Now)) return;
        isInitialized = true;
        try
        {
            if (await Dialogs.Notice(this, StringTable.aC(), StringTable.GetString694(), StringTable.GetString695()))
                await ShowLicenseWindowAsync();
        }
        finally
        {
            // Reset in finally so that a later call can show the notice again, even if a dialog
            // throws.
            isInitialized = false;
        }
    }

    private async Task<bool> PageDownHtmlAsync()
    {
        try
        {
            var r = await htmlView.InvokeScript(StringTable.GetString696());
            // Returns false only when the script result contains the table's marker string, and
            // the caller then opens the next unread message. A null result, or any exception from
            // the script call, yields true, so the caller stays on the current message.
            return r is null || !r.Contains(StringTable.GetString697());
        }
        catch { return true; }
    }
}
