/*
 * Handles the main window's menu, toolbar, search box and embedded web view events, mostly by
 * passing user actions to the view model and reporting results through its Status text. The
 * web-view handlers let http(s) pages and files under the HTML view directory load in place. Any
 * other navigation, and every new-window request, is cancelled or handled and sent to the system
 * browser through OpenBrowser. Failures to start external processes are caught and shown as status
 * text instead of propagating.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Caldabex.App.ViewModels;
using Caldabex.Core;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.FromRgb(0, 128, 0));
    private static readonly IBrush BlueBrush = new SolidColorBrush(Color.FromRgb(0, 0, 128));
    private static readonly Regex LinkRegex = new(@"(?:https?://|mailto:)[^\s<>""]*[^\s<>"".,;:!?)]", RegexOptions.Compiled);

    private static readonly FilePickerFileType MessageFileType = new("ZIP Archive") { Patterns = new[] { "*.zip", "*.caldabex.zip" } };

    private void OnWebViewEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // Only the WebView2 backend gets a user data folder, placed under the store's data
        // directory; other backends' arguments are left untouched.
        if (e is WindowsWebView2EnvironmentRequestedEventArgs webView2)
            webView2.UserDataFolder = Path.Combine(viewModel.Store.DataDir, "webview");
    }

    private void OnWebViewNavigationStarting(object? sender, WebViewNavigationStartingEventArgs e)
    {
        var uri = e.Request;
        if (uri is null || uri.Scheme is "http" or "https")
            return;
        // Both paths are made absolute and compared case-insensitively as a prefix, so relative
        // links inside an HTML part stay in the view.
        if (uri.IsFile && Path.GetFullPath(uri.LocalPath).StartsWith(Path.GetFullPath(App.HtmlViewDir), StringComparison.OrdinalIgnoreCase))
            return;  // Navigating inside an HTML part.
        // Every remaining scheme, such as mailto, is cancelled here and handed to the shell.
        e.Cancel = true;
        OpenBrowser(uri);
    }

    private void OnWebViewNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e)
    {
        // Marked handled before the null check, so no popup window opens even when there is no
        // request URI.
        e.Handled = true;
        if (e.Request is not null)
            OpenBrowser(e.Request);
    }

    // Hands a link to the system's browser.
    private void OpenBrowser(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            viewModel.Status = Strings.Tr("OpenedUrl") + uri;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        { viewModel.Status = Strings.Tr("LinkOpenFailed") + ex.Message; }
    }

    private bool IsSelectedMessageAccount(Account account)
    {
        // Precondition: a message must be selected, or the null-forgiving access throws.
        return account.Id == viewModel.SelectedMessage!.Header.AccountId;
    }

    private static string MakeSafeFileName(string path)
    {
        // Each invalid file-name character becomes '_', then outer spaces and dots are trimmed; on
        // Windows "  notes?. " becomes "notes_".
        var name = new string(Path.GetFileName(path).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        // Long names are cut to 80 characters, and a name left empty falls back to "unnamed".
        if (name.Length > 80)
            name = name[..80];
        return name.Length == 0 ? "unnamed" : name;
    }

    private void OnExitClicked(object? sender, RoutedEventArgs e) => Close();

    private void OnOpenDataFolderClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(viewModel.Store.DataDir) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // No shell available; fall back to surfacing the path.
            viewModel.Status = viewModel.Store.DataDir;
        }
    }

    private void OnHelpClicked(object? sender, RoutedEventArgs e)
    {
        Dialogs.ShowText(this, "Keyboard Shortcuts", keyMap.Describe());
    }

    private void OnSelectAllRequested(object? sender, RoutedEventArgs e)
    {
        // Select-all applies to the message list when keyboard focus is inside it, otherwise to
        // the message body text.
        if (MessageList.IsKeyboardFocusWithin)
        {
            MessageList.SelectAll();
            return;
        }
        BodyText.SelectAll();
    }

    private void OnShowToolbarClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.ShowToolbar = true;
        // Focusing and selecting the existing query lets typing replace it at once.
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void OnClearSearchClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.ClearSearch();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // Return commits the box text, with null read as empty, runs the search and moves
            // focus back to the list.
            viewModel.SearchText = SearchBox.Text ?? string.Empty;
            viewModel.RunSearch();
            MessageList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            viewModel.ClearSearch();
            MessageList.Focus();
            e.Handled = true;
        }
    }

    private void OnSortBySubjectClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.SortMode = SortMode.Subject;
    }

    private void OnSortByFromClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.SortMode = SortMode.From;
    }

    private void OnSortByDateClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.SortMode = SortMode.Date;
    }

    private void OnSortByThreadClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.SortMode = SortMode.Thread;
    }

    private void OnMarkAllReadClicked(object? sender, RoutedEventArgs e)
    {
        viewModel.MarkAllRead();
    }

    private void OnSaveContactClicked(object? sender, RoutedEventArgs e)
    {
        var row = viewModel.SelectedMessage;
        // Does nothing when no message is selected or the sender address is empty.
        if (row is null || row.Header.FromAddress.Length == 0)
            return;
        var header = row.Header;
        var from = viewModel.Store.FindContact(header.FromAddress);
        // A display name equal to the address means no real name, so the stored contact's name, or
        // empty, is used instead.
        string name = header.FromName == header.FromAddress ? from?.Name ?? string.Empty : header.FromName;
        // Passes the existing contact's Id, or 0 when no contact matched the address.
        viewModel.Store.SaveContact(header.FromAddress, name, from?.Id ?? 0);
        viewModel.Status = $"Added {name} <{header.FromAddress}>";
    }
}
