/*
 * Runs the main window against the local IMAP server from the MailServers collection fixture. It
 * checks receive, reading and message operations in the store, the view model, the window and on
 * the server. Imap points the kit's account at one user mailbox on that server; tests put messages
 * there before or during a run and a receive pulls them in. Waits use an async Until so the
 * window's async handlers keep running, and SavePicker replaces the storage provider so saving an
 * attachment writes to a chosen path.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Caldabex.Tests.Mail;
using MimeKit;
using Xunit;
using static Caldabex.Tests.Windows.WindowTestKit;
using Msg = Caldabex.Tests.Core.Mail;
using S = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>Receive, read and the message operations of the main window, against the local servers.</summary>
[Collection("Mail servers")]
public class ReadAndReceiveTests(MailServers servers)
{
    Action<Account> Imap(string user) => a =>
    {
        (a.Protocol, a.InHost, a.InPort, a.InSecurity) = (IncomingProtocol.Imap, "127.0.0.1", servers.Imap, SecureMode.None);
        (a.Email, a.InUser, a.InPassword) = (user + "@localhost", user + "@localhost", MailServers.Password);
    };

    /// <summary>Waits by awaiting, so the window's async handlers run between checks; the kit's blocking wait starves them here.</summary>
    static async Task Until(Func<bool> done)
    {
        // Fails after 30 seconds and yields 20 ms each round. One Pump after success flushes
        // pending UI work before the asserts.
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            await Task.Delay(20);
        }
        WindowTestKit.Pump();
    }


    /// <summary>The entry of a main-menu menu found by the two headers.</summary>
    static MenuItem Menu(Window w, string top, string item) => w.FindControl<Menu>(S.GetString287())!.Items.OfType<MenuItem>()
        .Single(m => (string?)m.Header == top).Items.OfType<MenuItem>().First(m => (string?)m.Header == item);

    /// <summary>
    /// Finds an entry by header in the message list's context menu; Single fails the test if two
    /// entries share the header.
    /// </summary>
    static MenuItem ListMenu(Window w, string item) => w.FindControl<ListBox>(S.GetString296())!.ContextMenu!.Items.OfType<MenuItem>()
        .Single(m => (string?)m.Header == item);

    /// <summary>
    /// Toolbar buttons are found by their tooltip text.
    /// </summary>
    static Button Tool(Window w, string tip) => WindowTestKit.Find<Button>(w, b => ToolTip.GetTip(b) as string == tip);

    /// <summary>
    /// Reads subjects from the store rather than the window, sorted so comparisons do not depend on
    /// arrival order.
    /// </summary>
    static List<string> Subjects(WindowTestKit kit, FolderKind kind) => kit.Store.GetHeaders(kit.Folder(kind).Id).Select(h => h.Subject).Order().ToList();

    /// <summary>Picks a row in the message list, as a click on it does.</summary>
    static void Select(Window w, string subject)
    {
        var list = w.FindControl<ListBox>(S.GetString296())!;
        list.SelectedItem = list.Items.OfType<MessageRow>().Single(r => r.Subject == subject);
        WindowTestKit.Pump();
    }

    [AvaloniaFact]
    public async Task Toolbar_menu_and_timer_receive_new_mail_and_cancel_stops_a_running_receive()
    {
        await servers.Put("recv", "INBOX", false, Msg.Mime("R1"));
        using var kit = new WindowTestKit(Imap("recv"));
        // The setting is stored as "2", which appears below as a timer interval of two minutes.
        kit.Store.SetSetting(S.GetString498(), "2");
        var w = kit.Open();
        var vm = kit.ViewModel!;
        // Opening the window starts a receive by itself, so R1 arrives before any button is used.
        await Until(() => !vm.IsBusy && Subjects(kit, FolderKind.Inbox).Contains("R1"));   // the quiet receive on open

        await servers.Put("recv", "INBOX", false, Msg.Mime("R2"));
        Click(Tool(w, S.GetString387()));
        await Until(() => !vm.IsBusy && Subjects(kit, FolderKind.Inbox).Contains("R2"));
        Assert.Equal(["R1", "R2"], Subjects(kit, FolderKind.Inbox));
        // After the toolbar receive, the status ends with a count of 1 for R2, and the status bar
        // shows a total of 2.
        Assert.EndsWith($"{S.GetString732()}1{S.GetString705()}", vm.Status);
        Assert.NotNull(WindowTestKit.Find<TextBlock>(w, t => t.Text == S.GetString538() + 2));   // the status bar's total
        // R1 and R2 are both unread, so the inbox node counts 2.
        Assert.Equal(2, vm.Tree.Single().Children.Single(n => n.Folder?.Kind == FolderKind.Inbox).Unread);
        Assert.Contains(vm.Messages, r => r.Subject == "R2");

        await servers.Put("recv", "INBOX", false, Msg.Mime("R3"));
        Click(Menu(w, S.GetString341(), S.GetString348()));
        await Until(() => !vm.IsBusy && Subjects(kit, FolderKind.Inbox).Contains("R3"));
        Assert.Contains("R3", Subjects(kit, FolderKind.Inbox));

        // The auto-receive timer runs on the interval from the setting; here it is shortened to tick at once.
        var timer = (DispatcherTimer)typeof(MainViewModel).GetField("_autoReceiveTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        Assert.True(timer.IsEnabled);
        Assert.Equal(TimeSpan.FromMinutes(2), timer.Interval);
        await servers.Put("recv", "INBOX", false, Msg.Mime("R4"));
        // The timer is read by reflection and shortened so its next tick receives R4 without
        // waiting two minutes.
        timer.Interval = TimeSpan.FromMilliseconds(50);
        await Until(() => Subjects(kit, FolderKind.Inbox).Contains("R4"));
        timer.Stop();   // stopped before the wait, so no later tick starts a receive that the cancel below would meet
        await Until(() => !vm.IsBusy);
        // R1 to R4 are all still unread, which gives 4.
        Assert.Equal(S.GetString539() + 4, vm.UnreadText);

        // Cancel from the File menu right after the receive starts: nothing new is stored.
        await servers.Put("recv", "INBOX", false, Msg.Mime("R5"));
        // The cancel click follows the start directly while IsBusy is already true, so the receive
        // stops before R5 is stored.
        Click(Menu(w, S.GetString81(), S.GetString335()));
        Assert.True(vm.IsBusy);
        Click(Menu(w, S.GetString81(), S.GetString336()));
        await Until(() => !vm.IsBusy);
        Assert.EndsWith(S.GetString730(), vm.Status);
        Assert.DoesNotContain("R5", Subjects(kit, FolderKind.Inbox));
    }

    [AvaloniaFact]
    public async Task Reading_shows_header_body_dialogs_and_attachments_and_opens_in_the_browser()
    {
        using var kit = new WindowTestKit();
        var m = Msg.Mime("Look", from: "Bob <bob@example.org>", to: "alice@localhost");
        // A text body with a quoted line and two links, an HTML body and a text attachment give
        // each part of the reader something to show.
        var body = new BodyBuilder { TextBody = "Hi,\n> what you wrote\nsee https://example.org/a and mailto:bob@example.org\n", HtmlBody = "<p>Hi <b>there</b></p>" };
        body.Attachments.Add("notes.txt", "attached text"u8.ToArray());
        m.Body = body.ToMessageBody();
        long id = kit.Store.AddMessage(MessageParser.Parse(m), kit.Folder(FolderKind.Inbox), 0, false);
        string saved = Path.Combine(kit.DataDir, "saved.txt");
        var w = kit.Open();
        // Replaces the storage provider by reflection, as Picker.Install does, with a proxy whose
        // files write to saved.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w, SavePicker.For(saved));
        Select(w, "Look");
        var vm = kit.ViewModel!;

        // Selecting the row marks the message read in the store.
        Assert.True(kit.Store.GetHeader(id)!.IsRead);
        Assert.Contains("Look", vm.ViewHeader);
        Assert.Contains("bob@example.org", vm.ViewHeader);
        // NativeWebView raises no error here, so the HTML message opens in its view; the bar's toggle shows the text pane.
        var reader = w.FindControl<ScrollViewer>(S.GetString304())!;
        Assert.False(reader.IsVisible);
        Assert.True(w.FindControl<Panel>(S.GetString303())!.Children.OfType<NativeWebView>().Single().IsVisible);
        // After the toggle the text pane is visible, and the text block beside it holds the
        // MailViewText string.
        Click(w.FindControl<Button>(S.GetString302())!);
        Assert.True(reader.IsVisible);
        Assert.Equal(Strings.Tr("MailViewText"), w.FindControl<TextBlock>(S.GetString300())!.Text);
        var runs = w.FindControl<SelectableTextBlock>(S.GetString306())!.Inlines!.OfType<Run>().ToList();
        // The quoted line starting with > is set in italics, and the two links are underlined runs
        // in text order.
        Assert.Equal(FontStyle.Italic, runs.Single(r => r.Text!.Contains("what you wrote")).FontStyle);
        Assert.Equal(["https://example.org/a", "mailto:bob@example.org"], runs.Where(r => r.TextDecorations == TextDecorations.Underline).Select(r => r.Text));

        Click(Menu(w, S.GetString362(), S.GetString372()));
        Click(Menu(w, S.GetString362(), S.GetString373()));
        // Both dialogs are owned windows whose content is a single TextBox. The headers dialog
        // contains the Subject line, and the source dialog contains the attachment's filename
        // parameter.
        var texts = w.OwnedWindows.Select(o => (o.Title, Text: ((TextBox)o.Content!).Text!)).ToList();
        Assert.Contains(texts, t => t.Title == Strings.Tr("HeadersTitle") && t.Text.Contains("Subject" + S.GetString720() + "Look"));
        Assert.Contains(texts, t => t.Title == Strings.Tr("SourceTitle") && t.Text.Contains("filename=notes.txt"));

        var attachment = WindowTestKit.Find<Button>(w, b => b.DataContext is AttachmentItem { Name: "notes.txt" });
        Click(attachment);
        // Saving runs asynchronously, so the wait is for a file with content, not just for the
        // file to exist.
        await Until(() => File.Exists(saved) && new FileInfo(saved).Length > 0);
        Assert.Equal("attached text", File.ReadAllText(saved));

        string html = Path.Combine(Caldabex.App.App.HtmlViewDir, $"print{id}.html");
        // Removes any earlier print file for this id, so the assert reads the file written by this
        // click.
        if (File.Exists(html)) File.Delete(html);
        Click(WindowTestKit.Find<Button>(w, b => b.Content as string == S.GetString417()));
        Assert.Contains("<b>there</b>", File.ReadAllText(html));
    }

    [AvaloniaFact]
    public async Task Message_operations_change_the_store_and_reach_the_server_on_the_next_receive()
    {
        // Seven messages go to the server; the second replies to Root through In-Reply-To, so the
        // two form one thread.
        await servers.Put("ops", "INBOX", false, Msg.Mime("Root", id: "root@example.com"),
            Msg.Mime("Re: Root", inReplyTo: "root@example.com"), Msg.Mime("A"), Msg.Mime("B"), Msg.Mime("C"), Msg.Mime("D"), Msg.Mime("E"));
        using var kit = new WindowTestKit(Imap("ops"));
        // F7, F8 and F9 are bound to junk, notJunk and moveMenu; S and Delete are not in the file
        // and still run commands below.
        File.WriteAllText(Path.Combine(kit.DataDir, "keymap.json"), "{\"junk\": [\"F7\"], \"notJunk\": [\"F8\"], \"moveMenu\": [\"F9\"]}");
        var later = kit.Store.EnsureFolder(kit.Account.Id, "Later", null, FolderKind.Normal);
        var w = kit.Open();
        var vm = kit.ViewModel!;
        // Waits for the receive on open to bring in all seven messages.
        await Until(() => !vm.IsBusy && vm.Messages.Count == 7);
        // Ids are kept by subject so messages can still be looked up in the store after they
        // change folder.
        var ids = vm.Messages.ToDictionary(r => r.Subject, r => r.Header.Id);
        MessageHeader H(string s) => kit.Store.GetHeader(ids[s])!;
        void Key(Key key, PhysicalKey physical) { w.KeyPress(key, RawInputModifiers.None, physical, null); WindowTestKit.Pump(); }
        void Open(FolderKind kind) => w.FindControl<TreeView>(S.GetString294())!.SelectedItem = vm.Tree.Single().Children.Single(n => n.Folder?.Kind == kind);
        var list = w.FindControl<ListBox>(S.GetString296())!;

        Select(w, "Root");
        Click(ListMenu(w, S.GetString411()));
        // The first list-menu entry widens the selection from Root to two rows, and the next entry
        // marks the reply read.
        Assert.Equal(2, list.SelectedItems!.Count);
        Click(ListMenu(w, S.GetString412()));
        Assert.True(H("Re: Root").IsRead);

        Select(w, "A");
        // Selecting A marks it read, the list menu makes it unread again, and S then flags it.
        Assert.True(H("A").IsRead);
        Click(ListMenu(w, S.GetString349()));
        Assert.False(H("A").IsRead);
        Key(Avalonia.Input.Key.S, PhysicalKey.S);
        Assert.True(H("A").IsFlagged);

        Select(w, "B");
        Click(Tool(w, S.GetString400()));                       // delete: to the trash
        Select(w, "C");
        Key(Avalonia.Input.Key.F9, PhysicalKey.F9);            // the move menu
        // The move menu's items come from its ItemsSource; choosing Later moves C, and the context
        // menu is then closed before the next selection.
        Click(w.FindControl<MenuItem>(S.GetString298())!.ItemsSource!.OfType<MenuItem>().Single(m => (string?)m.Header == "Later"));
        list.ContextMenu!.Close();
        Select(w, "D");
        Key(Avalonia.Input.Key.F7, PhysicalKey.F7);            // junk
        Select(w, "E");
        Key(Avalonia.Input.Key.Delete, PhysicalKey.Delete);    // archive
        WindowTestKit.Pump();
        // Subjects come back sorted, so B and E compare in that order.
        Assert.Equal(["B", "E"], Subjects(kit, FolderKind.Trash));
        Assert.Equal(later.Id, H("C").FolderId);
        Assert.Equal(["D"], Subjects(kit, FolderKind.Junk));

        Open(FolderKind.Junk);
        Select(w, "D");
        // F8 on D in Junk returns it to the inbox. B is then deleted from Trash through the menu
        // and the single confirm dialog, which removes its header from the store.
        Key(Avalonia.Input.Key.F8, PhysicalKey.F8);            // not junk
        Open(FolderKind.Trash);
        Select(w, "B");
        Click(Menu(w, S.GetString341(), S.GetString351()));     // delete for good, after confirming
        WindowTestKit.Pump();
        Click(WindowTestKit.Find<Button>(w.OwnedWindows.Single(), b => b.Content as string == S.DeleteLabel()));
        WindowTestKit.Pump();
        Assert.Null(kit.Store.GetHeader(ids["B"]));

        Open(FolderKind.Inbox);
        Assert.Equal(["A", "D", "Re: Root", "Root"], Subjects(kit, FolderKind.Inbox));
        // With the inbox open, this File menu entry marks A read again.
        Click(Menu(w, S.GetString81(), S.GetString330()));      // mark all read
        Assert.True(H("A").IsRead);

        // A last receive runs with the local changes in place. The inbox keeps its four messages,
        // and the server's folders are compared as pairs of subject and flag.
        Click(Tool(w, S.GetString387()));
        await Until(() => !vm.IsBusy);
        Assert.Equal(["A", "D", "Re: Root", "Root"], Subjects(kit, FolderKind.Inbox));
        Assert.Equal([("A", true), ("C", true), ("D", true), ("Re: Root", true), ("Root", true)], await servers.List("ops"));
        Assert.Equal([("B", true), ("E", true)], await servers.List("ops", "Trash"));
    }

    /// <summary>The save picker, answered with a file at a chosen path as the user would pick it. Avalonia's
    /// storage interfaces can't be implemented in code, so a proxy answers the calls the window makes.</summary>
    public class SavePicker : DispatchProxy
    {
        string path = "";
        /// <summary>
        /// Returns a provider proxy that carries the chosen path.
        /// </summary>
        public static IStorageProvider For(string path) => new SavePicker { path = path }.Proxy<IStorageProvider>();
        /// <summary>
        /// DispatchProxy.Create makes a new SavePicker behind each proxy, so the path is copied
        /// onto it; files returned by SaveFilePickerAsync are built here too and get the same path.
        /// </summary>
        T Proxy<T>() where T : class { var p = Create<T, SavePicker>(); ((SavePicker)(object)p).path = path; return p; }
        /// <summary>
        /// OpenWriteAsync creates or overwrites the file at path and returns its stream. Dispose
        /// does nothing, and any other member throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "get_CanSave" => true,
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Proxy<IStorageFile>()),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(path)),
            "get_Name" => Path.GetFileName(path),
            "Dispose" => null,
            _ => throw new NotSupportedException(m.Name),
        };
    }
}
