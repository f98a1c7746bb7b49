using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Caldabex.Core;
using Caldabex.App.ViewModels;

namespace Caldabex.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel viewModel;
    private readonly KeyMap keyMap;
    // Focus mode: when true the first grid column and the first content row are collapsed.
    private bool isFocusMode;
    private NativeWebView? htmlView;
    // Once the HTML view fails, stop retrying for the rest of the session.
    private bool htmlFailed;
    private bool remoteAllowed;   // user opted to load external content for this message
    private bool isPlainView;     // user switched the open HTML message to its plain-text body
    private long lastMessageId;   // so the opt-in resets when a different message is opened
    private readonly List<(int Start, int Length, string Url)> linkSpans = new();
    // Saved splitter positions so focus mode can restore the reading layout.
    private GridLength savedColumnWidth;
    private GridLength savedRowHeight;

    // Designer/parameterless ctor (kept so the XAML compiles).
    public MainWindow()
    {
        InitializeComponent();
    }

    public MainWindow(MainViewModel vm, KeyMap keys) : this()
    {
        viewModel = vm;
        keyMap = keys;
        DataContext = vm;

        // Keyboard shortcuts fire regardless of which control has focus; the handler ignores
        // keys while an editable text box is focused so normal typing is unaffected.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        var handlers = new WindowEventHandlers { Owner = this, ViewModel = vm };
        // The move submenu is rebuilt every time the menu opens, so it always reflects the current
        // selection.
        ListContextMenu.Opening += handlers.OnListContextMenuOpening;
        viewModel.ScrollRequested += handlers.OnScrollRequested;
        viewModel.PropertyChanged += handlers.OnViewModelPropertyChanged;
        ApplyBodyFont();
        viewModel.TrialExpiredNotice += handlers.OnTrialExpiredNotice;
        Opened += handlers.OnOpened;
        Opened += (_, _) => CheckTrial();
    }

    // Apply the font settings to the lower pane: a user font (if set) in front of the
    // default monospace font.
    private void ApplyBodyFont()
    {
        // A user font goes in front of the monospace font as a fallback list, e.g. "Consolas"
        // becomes "Consolas, " followed by the monospace font's name.
        BodyText.FontFamily = string.IsNullOrWhiteSpace(viewModel.ViewFont)
            ? App.MonoFont
            : new FontFamily(viewModel.ViewFont + ", " + App.MonoFont.Name);
        BodyText.FontSize = viewModel.ViewFontSize;
    }

    // ----- Message display -----

    private void RefreshBody()
    {
        var currentId = viewModel.SelectedMessage?.Header.Id ?? 0;
        if (currentId != lastMessageId)
        {
            lastMessageId = currentId;
            // A different message (or none, id 0) was opened, so the remote-content opt-in and the
            // plain-text toggle go back to their defaults; they never carry over to the next
            // message.
            remoteAllowed = isPlainView = false;
        }
        // RenderHtml is the last operand, so it only runs when every other condition holds. If it
        // throws, htmlFailed is set and this message and all later ones fall back to the text
        // pane.
        var showHtml = viewModel.HasHtml && viewModel.ShowHtml && !isPlainView && !htmlFailed &&
                       (viewModel.CurrentMessage is not null) && RenderHtml(viewModel.CurrentMessage);
        ReaderScroller.IsVisible = !showHtml;
        if (htmlView is not null) htmlView.IsVisible = showHtml;
        HtmlBar.IsVisible = viewModel.HasHtml;
        var offerRemote = showHtml && !remoteAllowed && HtmlExport.HasRemoteContent(viewModel.CurrentMessage);
        HtmlBarText.Text = !showHtml ? Strings.Tr("MailViewText")
            : offerRemote ? Strings.Tr("MailViewRemote")
            : Strings.Tr("MailViewView");
        LoadRemoteButton.IsVisible = offerRemote;
        RawToggleButton.IsVisible = !htmlFailed && viewModel.ShowHtml;
        RawToggleButton.Content = isPlainView ? Strings.Tr("MailViewHtml") : Strings.Tr("MailViewSource");
        // While the HTML view is shown, the text pane is hidden and holds only a loading
        // placeholder instead of the body.
        var text = showHtml ? Strings.Tr("MailViewLoading") : viewModel.ViewBody;

        // Quoted lines (leading '>') get a colour; URLs get a colour, an underline and a
        // click target.
        linkSpans.Clear();
        var inlines = new Avalonia.Controls.Documents.InlineCollection();
        // Bodies over 400,000 characters go in as one plain run. That skips the per-line regex and
        // link spans, so such bodies have no clickable links.
        if (text.Length > 400_000)
        {
            inlines.Add(new Avalonia.Controls.Documents.Run(text));   // giant text: keep it fast
        }
        else
        {
            var lineStart = 0;
            // Offsets in linkSpans refer to the whole text, not to the line, so OnBodyTapped can
            // match them against the hit-test position in BodyText.
            foreach (var line in text.Split('\n'))
            {
                // Both the ASCII '>' and the full-width '＞' mark a quoted line. Leading whitespace
                // is ignored, and quoted lines get no link detection.
                if (line.TrimStart().StartsWith('>') || line.TrimStart().StartsWith('＞'))
                {
                    inlines.Add(new Avalonia.Controls.Documents.Run(line + Strings.Tr("MailViewNewline"))
                        { Foreground = GreenBrush, FontStyle = Avalonia.Media.FontStyle.Italic });
                }
                else
                {
                    var pos = 0;
                    foreach (Match m in LinkRegex.Matches(line))
                    {
                        if (m.Index > pos) inlines.Add(new Avalonia.Controls.Documents.Run(line[pos..m.Index]));
                        inlines.Add(new Avalonia.Controls.Documents.Run(m.Value)
                            { Foreground = BlueBrush, TextDecorations = Avalonia.Media.TextDecorations.Underline });
                        linkSpans.Add((lineStart + m.Index, m.Length, m.Value));
                        pos = m.Index + m.Length;
                    }
                    inlines.Add(new Avalonia.Controls.Documents.Run(line[pos..] + Strings.Tr("MailViewNewline")));
                }
                // The +1 accounts for the '\n' that Split removed. For example, after a
                // 10-character line the next line starts at offset 11.
                lineStart += line.Length + 1;
            }
        }
        BodyText.Inlines = inlines;
        // Reset the scroll position so a newly shown body starts at the top.
        ReaderScroller.Offset = default;
    }

    private void OnOpenInBrowserClicked(object? s, RoutedEventArgs e)
    {
        OpenInBrowser(remoteAllowed);
    }

    private void OnLoadRemoteClicked(object? s, RoutedEventArgs e)
    {
        remoteAllowed = true;
        RefreshBody();
    }

    private void OnToggleRawClicked(object? s, RoutedEventArgs e)
    {
        isPlainView = !isPlainView;
        RefreshBody();
    }

    private bool IsHtmlShown() => htmlView is not null && htmlView.IsVisible;

    private bool RenderHtml(MimeKit.MimeMessage m)
    {
        try
        {
            // The web view is created once, on first use, and then reused. Its navigation and
            // new-window handlers are attached only at that point.
            if (htmlView is null)
            {
                htmlView = new NativeWebView();
                htmlView.EnvironmentRequested += OnWebViewEnvironmentRequested;
                htmlView.NavigationStarted += OnWebViewNavigationStarting;
                htmlView.NewWindowRequested += OnWebViewNewWindowRequested;
                BodyHost.Children.Add(htmlView);
            }
            var html = HtmlExport.Build(m, remoteAllowed, false);
            // HTML under 1,000,000 characters is passed inline. Larger documents go through a
            // file, which is overwritten on each use.
            if (html.Length < 1_000_000) htmlView.NavigateToString(html);
            else
            {
                // Very large documents are written to a file in the HTML view folder and
                // navigated to instead of being passed inline.
                Directory.CreateDirectory(App.HtmlViewDir);
                var tmp = Path.Combine(App.HtmlViewDir, "lastview.html");
                // Written as UTF-8 with a byte-order mark so the view detects the encoding from
                // the file.
                File.WriteAllText(tmp, html, new UTF8Encoding(true));
                htmlView.Navigate(new Uri(tmp));
            }
            return true;
        }
        catch (Exception) { htmlFailed = true; return false; }
    }

    // Scrolls the HTML view; the optional arguments are counted in lines of 40 pixels.
    private void InvokeHtmlScroll(double x, double y, double lineX = 0, double lineY = 0)
    {
        try
        {
            // Line counts are multiplied by 40 and added to the pixel offsets. For example, lineY
            // = 3 and y = 10 give scrollBy(0 + 0, 120 + 10). Script errors are swallowed.
            htmlView!.InvokeScript($"window.scrollBy({lineX * 40} + {x}, {lineY * 40} + {y});");
        }
        catch (Exception) { }
    }

    // Writes the message as an HTML file and opens it with the default browser.
    private void OpenInBrowser(bool allowRemote)
    {
        MimeKit.MimeMessage msg;
        ViewModels.MessageRow row;
        if (viewModel.CurrentMessage is null || viewModel.SelectedMessage is null)
        {
            return;
        }
        msg = viewModel.CurrentMessage;
        row = viewModel.SelectedMessage;
        try
        {
            Directory.CreateDirectory(App.HtmlViewDir);
            // The file name holds the message id plus a "-remote" suffix, so the local-only and
            // remote-enabled exports of one message are kept as separate files.
            var tmp = Path.Combine(App.HtmlViewDir, $"print{row.Header.Id}{(allowRemote ? "-remote" : "")}.html");
            File.WriteAllText(tmp, HtmlExport.Build(msg, allowRemote, true), new UTF8Encoding(true));
            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
            viewModel.Status = allowRemote ? Strings.Tr("PrintOpenedRemote") : Strings.Tr("PrintOpened");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                         System.ComponentModel.Win32Exception or InvalidOperationException)
        { viewModel.Status = Strings.Tr("PrintFailed") + ex.Message; }
    }

    // Routed link click: open the URL whose span contains the click, so multi-link lines
    // open the right destination.
    private void OnBodyTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (linkSpans.Count == 0) return;
        var hit = BodyText.TextLayout.HitTestPoint(e.GetPosition(BodyText));
        if (!hit.IsInside) return;
        var pos = hit.CharacterHit.FirstCharacterIndex;   // the clicked character, not the caret gap nearest it
        // When no span contains the position, FirstOrDefault returns a default tuple whose Url is
        // null, which the next check catches.
        var s = linkSpans.FirstOrDefault(sp => sp.Start <= pos && pos < sp.Start + sp.Length).Url;
        if (s is null) return;
        try
        {
            Process.Start(new ProcessStartInfo(s) { UseShellExecute = true });
            viewModel.Status = Strings.Tr("OpenedUrl") + s;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { viewModel.Status = Strings.Tr("LinkOpenFailed") + ex.Message; }
    }

    // ----- Keyboard shortcuts -----

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Shortcuts must never fire while an editable text box is focused --
        // e.g. the search box, where typing "r" must not trigger Reply.
        var focused = FocusManager?.GetFocusedElement() as Visual;
        if (focused is TextBox tb && !tb.IsReadOnly) return;
        // Key combinations with Alt never reach the key map.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;

        // Escape bypasses the key map on purpose:
        if (e.Key == Key.Escape)
        {
            // in focus mode it restores the layout…
            if (isFocusMode) ToggleFocusMode();
            // …otherwise it clears a search or cancels a running operation, like the Cancel button.
            else if (viewModel.IsSearching) viewModel.ClearSearch();
            else if (viewModel.IsBusy) viewModel.CancelReceive();
            e.Handled = true;
            return;
        }

        // Navigation keys inside the folder tree belong to the tree.
        if (focused is not null && FolderTree.IsVisualAncestorOf(focused) && e.Key is
            Key.Enter or Key.Space or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete) return;

        var cmd = keyMap.Find(e);
        if (cmd is null) return;

        // Handled is set synchronously, before the command awaits anything, so the key stops
        // routing even though the command finishes later.
        e.Handled = true;
        _ = RunShortcutAsync(cmd);
    }

    private async Task RunShortcutAsync(string cmd)
    {
        switch (cmd)
        {
            case Cmd.Receive: await viewModel.ReceiveAllAsync(); break;
            case Cmd.Cancel: viewModel.CancelReceive(); break;
            case Cmd.Junk: await viewModel.MarkJunkAsync(); break;
            case Cmd.NotJunk: await viewModel.MarkNotJunkAsync(); break;
            // The click handlers are reused with null arguments; none of them reads the sender or
            // event args.
            case Cmd.Compose: OnNewMessageClicked(null, null!); break;
            case Cmd.Draft: if (!OpenDraftWindow()) viewModel.Status = Strings.Tr("NoDraftSelected"); break;
            case Cmd.Reply: OnReplyClicked(null, null!); break;
            case Cmd.Forward: OnForwardClicked(null, null!); break;
            case Cmd.Unread: viewModel.SetRead(SelectedMessages(), false); break;
            case Cmd.Read: viewModel.SetRead(SelectedMessages(), true); break;
            case Cmd.PrevUnread: await viewModel.JumpUnreadAsync(-1); break;
            case Cmd.NextUnread: await viewModel.JumpUnreadAsync(1); break;
            case Cmd.Delete: await viewModel.DeleteMessageAsync(); break;
            case Cmd.Flag: await viewModel.ToggleFlagAsync(); break;
            case Cmd.Trash: await viewModel.MoveSelectionAsync(FolderKind.Trash); break;
            case Cmd.Archive: DeleteAndOpenNextAsync(); break;
            case Cmd.Print: OpenInBrowser(remoteAllowed); break;
            case Cmd.SelectThread: OnSelectThreadClicked(null, null!); break;
            case Cmd.ThreadRead: OnMarkThreadReadClicked(null, null!); break;
            case Cmd.MoveMenu: OnMoveMenu(); break;
            case Cmd.Headers: OnShowHeadersClicked(null, null!); break;
            case Cmd.Source: OnShowSourceClicked(null, null!); break;
            case Cmd.FocusMode: ToggleFocusMode(); break;
            default: await RunViewShortcutAsync(cmd); break;
        }
    }

    // Messages to act on: the multi-selection if there is one, else the
    // single selected message.
    private List<ViewModels.MessageRow> SelectedMessages()
    {
        // A null SelectedItems is treated like an empty selection.
        var rows = MessageList.SelectedItems?.OfType<ViewModels.MessageRow>().ToList() ?? new();
        if (rows.Count == 0 && viewModel.SelectedMessage is not null) rows.Add(viewModel.SelectedMessage);
        return rows;
    }

    // ----- Focus mode: collapse (or restore) the side column and the upper row -----

    private void ToggleFocusMode()
    {
        if (!isFocusMode)
        {
            // save the current reading layout, then collapse
            savedColumnWidth = RootGrid.ColumnDefinitions[0].Width;
            savedRowHeight = ContentGrid.RowDefinitions[0].Height;
            RootGrid.ColumnDefinitions[0].Width = new GridLength(0);
            RootGrid.ColumnDefinitions[1].Width = new GridLength(0);
            ContentGrid.RowDefinitions[0].Height = new GridLength(0);
            ContentGrid.RowDefinitions[1].Height = new GridLength(0);
        }
        else
        {
            RootGrid.ColumnDefinitions[0].Width = savedColumnWidth;
            RootGrid.ColumnDefinitions[1].Width = new GridLength(4);
            ContentGrid.RowDefinitions[0].Height = savedRowHeight;
            ContentGrid.RowDefinitions[1].Height = new GridLength(4);
        }
        // The flag flips after the layout change, so the branch above reads the state from before
        // the toggle.
        isFocusMode = !isFocusMode;
    }

    private async void OnReceiveAllClicked(object? s, RoutedEventArgs e) => await viewModel.ReceiveAllAsync();
    private void OnCancelReceiveClicked(object? s, RoutedEventArgs e) => viewModel.CancelReceive();

    private bool HasAccounts()
    {
        if (viewModel.Accounts.Any(a => a.CanSend)) return true;
        viewModel.Status = Strings.Tr("NoAccountConfigured");
        return false;
    }

    private void OnNewMessageClicked(object? s, RoutedEventArgs e)
    {
        if (!HasAccounts()) return;
        // The current account is preferred when it can send; otherwise the first sending account
        // is used. HasAccounts guarantees that one exists.
        var from = viewModel.CurrentAccount is { CanSend: true } cur ? cur : viewModel.Accounts.First(a => a.CanSend);
        new ComposeWindow(viewModel, Compose.New(from)).Show(this);
    }

    private void OnEditDraftClicked(object? s, RoutedEventArgs e)
    {
        if (!OpenDraftWindow()) viewModel.Status = Strings.Tr("NoDraftSelected");
    }

    private void OnDraftTapped(object? s, Avalonia.Input.TappedEventArgs e) => OpenDraftWindow();

    private bool OpenDraftWindow()
    {
        if (viewModel.SelectedMessage is not { } row) return false;
        // Only messages in a Drafts folder open in the draft editor; any other selection returns
        // false.
        if (viewModel.Store.GetFolder(row.Header.FolderId)?.Kind != FolderKind.Drafts) return false;

        // Reopening the same draft must focus the existing window, not fork a diverging twin.
        if (OwnedWindows.OfType<ComposeWindow>().FirstOrDefault(w => w.DraftId == row.Header.Id) is { } open)
        {
            open.Activate();
            return true;
        }
        // True is returned here, so the caller does not overwrite the status HasAccounts just set
        // with "no draft selected".
        if (!HasAccounts()) return true;
        var raw = viewModel.Store.GetRaw(row.Header.Id);
        if (raw is null) return true;
        var draft = MessageParser.Load(raw);
        // First throws when no loaded account has the draft's AccountId.
        var from = viewModel.Accounts.First(a => a.Id == row.Header.AccountId);
        new ComposeWindow(viewModel, Compose.FromDraft(draft, viewModel.Accounts, from), draft, row.Header.Id).Show(this);
        return true;
    }
    private void OnReplyClicked(object? s, RoutedEventArgs e) => ComposeReply(false);
    private void OnReplyAllClicked(object? s, RoutedEventArgs e) => ComposeReply(true);

    private void ComposeReply(bool all)
    {
        if (!HasAccounts()) return;
        var msg = LoadSelectedMime();
        if (msg is null) return;
        var from = viewModel.Accounts.First(IsSelectedMessageAccount);
        new ComposeWindow(viewModel, Compose.Reply(msg, viewModel.Accounts, from, all), msg).Show(this);
    }

    private void OnForwardClicked(object? s, RoutedEventArgs e)
    {
        if (!HasAccounts()) return;
        var msg = LoadSelectedMime();
        if (msg is null) return;
        var from = viewModel.Accounts.First(IsSelectedMessageAccount);
        new ComposeWindow(viewModel, Compose.Forward(msg, viewModel.Accounts, from), msg).Show(this);
    }

    private MimeKit.MimeMessage? LoadSelectedMime()
    {
        // CurrentMessage must be loaded too, yet the MIME is parsed again from the stored raw
        // bytes. That gives the compose window its own instance.
        if (viewModel.SelectedMessage is null || viewModel.CurrentMessage is null)
        {
            viewModel.Status = Strings.Tr("NoMessageSelected");
            return null;
        }
        var raw = viewModel.Store.GetRaw(viewModel.SelectedMessage.Header.Id);
        return raw is null ? null : MessageParser.Load(raw);
    }

    private void OnMarkUnreadClicked(object? s, RoutedEventArgs e) => viewModel.SetRead(SelectedMessages(), false);
    private void OnMarkReadClicked(object? s, RoutedEventArgs e) => viewModel.SetRead(SelectedMessages(), true);

    // Adds the rest of the selected message's thread to the selection.
    private void OnSelectThreadClicked(object? s, RoutedEventArgs e)
    {
        if (viewModel.SelectedMessage is null || MessageList.SelectedItems is null) return;
        foreach (var row in viewModel.ThreadOf(viewModel.SelectedMessage))
            if (!MessageList.SelectedItems.Contains(row)) MessageList.SelectedItems.Add(row);
    }

    private void OnMarkThreadReadClicked(object? s, RoutedEventArgs e)
    {
        if (viewModel.SelectedMessage is not null)
            viewModel.SetRead(viewModel.ThreadOf(viewModel.SelectedMessage), true);
    }

    // ----- Move to folder / Headers / Source -----

    private void RebuildMoveMenu()
    {
        var rows = SelectedMessages();
        var items = new List<MenuItem>();
        if (rows.Count > 0)
        {
            // Targets come from the first selected row's account, leaving out its current folder
            // and Drafts. Inbox comes first, then the user folders, then the rest sorted by name.
            var candidates = viewModel.FoldersOf(rows[0].Header.AccountId)
                .Where(f => f.Id != rows[0].Header.FolderId && f.Kind != FolderKind.Drafts)
                .OrderBy(f => f.Kind == FolderKind.Inbox ? 0 : f.Kind == FolderKind.Normal ? 1 : 2)
                .ThenBy(f => f.Name);
            foreach (var folder in candidates)
            {
                // Underscores are doubled so the menu shows them literally instead of as
                // access-key markers.
                var item = new MenuItem { Header = folder.DisplayName.Replace("_", "__") };
                // Each lambda captures its own loop variable, so every item moves the selection to
                // its own folder.
                item.Click += (_, _) => _ = viewModel.MoveSelectionAsync(folder.Id);
                items.Add(item);
            }
        }
        MoveMenuItem.ItemsSource = items;                 // replaces — no duplication
        MoveMenuItem.IsEnabled = items.Count > 0;
    }

    // Opens the list's context menu with its move submenu, for the move key. Open() raises no
    // Opening event, so the submenu is rebuilt here.
    private void OnMoveMenu()
    {
        RebuildMoveMenu();
        ListContextMenu.Open(MessageList);
        MoveMenuItem.Open();
    }

    private void OnShowHeadersClicked(object? s, RoutedEventArgs e)
    {
        if (viewModel.CurrentMessage is null) return;
        Dialogs.ShowText(this, Strings.Tr("HeadersTitle"), viewModel.CurrentFullHeaders());
    }

    private void OnShowSourceClicked(object? s, RoutedEventArgs e)
    {
        if (viewModel.SelectedMessage is null) return;
        Dialogs.ShowText(this, Strings.Tr("SourceTitle"), viewModel.CurrentSource());
    }

    private void OnToggleFocusClicked(object? s, RoutedEventArgs e) => ToggleFocusMode();
}
