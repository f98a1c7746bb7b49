/*
 * Headless Avalonia tests for the compose window and the contacts and templates windows that lead
 * into it, all opened from the main window. Each kit's account sends through the shared local SMTP
 * server without TLS, so a sent message can be found both in the store's Sent folder and, through
 * MailServers.List, in the recipient's server inbox. The helpers pick compose fields by control
 * traits: the only multi-line box is the body, the first single-line box outside a RecipientBox or
 * ComboBox is the subject, and the status line is the text block trimmed with an ellipsis. Tests
 * follow one path each: a new message with contact completion, template and attachment; reply,
 * reply-all and forward; a draft saved and sent later; a refused address; and edits in the
 * contacts and templates windows.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Caldabex.App;
using Caldabex.Core;
using Caldabex.Tests.Mail;
using MimeKit;
using Xunit;
using static Caldabex.Tests.Windows.WindowTestKit;
using S = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>The compose, contacts and templates windows, driven from the main window; mail goes through the local servers.</summary>
[Collection("Mail servers")]
public class ComposeWindowTests(MailServers servers)
{
    /// <summary>
    /// Only the SMTP settings change; everything else keeps WindowTestKit's defaults.
    /// </summary>
    WindowTestKit Kit() => new(a => (a.SmtpHost, a.SmtpPort, a.SmtpSecurity) = ("127.0.0.1", servers.Smtp, SecureMode.None));


    static T Owned<T>(Window owner) where T : Window
    {
        // Waits until the owner has a window of type T, then returns the newest one.
        Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>The entry reached through the headers of a menu and its sub-menus.</summary>
    static MenuItem Entry(ItemsControl menu, params string[] headers)
    {
        // Each header narrows to the single child with that header, and the last item reached is
        // returned.
        foreach (var h in headers) menu = menu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == h);
        return (MenuItem)menu;
    }

    static MenuItem MainMenu(MainWindow w, params string[] headers) => Entry(w.FindControl<Menu>(S.GetString287())!, headers);
    static Menu ComposeMenu(ComposeWindow c) => WindowTestKit.Find<Menu>(c);
    static Button ButtonOf(Window w, string text) => WindowTestKit.Find<Button>(w, b => b.Content as string == text);
    static List<TextBox> Boxes(Avalonia.Visual w) => w.GetVisualDescendants().OfType<TextBox>().ToList();
    /// <summary>
    /// The subject is the first single-line box outside a RecipientBox and a ComboBox; the body is
    /// the only box that accepts Return.
    /// </summary>
    static TextBox Subject(ComposeWindow c) => Boxes(c).First(b => !b.AcceptsReturn && !b.GetVisualAncestors().Any(a => a is RecipientBox or ComboBox));
    static TextBox Body(ComposeWindow c) => Boxes(c).Single(b => b.AcceptsReturn);
    static RecipientBox To(ComposeWindow c) => WindowTestKit.Find<RecipientBox>(c);
    /// <summary>
    /// The status line is the text block trimmed with CharacterEllipsis; a null text reads as "".
    /// </summary>
    static string Status(ComposeWindow c) => WindowTestKit.Find<TextBlock>(c, t => t.TextTrimming == Avalonia.Media.TextTrimming.CharacterEllipsis).Text ?? "";

    [AvaloniaFact]
    public async Task New_message_takes_a_contact_a_template_and_a_file_and_is_sent_after_confirming()
    {
        using var kit = Kit();
        kit.Store.SaveContact("compose@localhost", "Carol");
        kit.Store.SaveTemplate(new Template { Name = "Greeting", Subject = "Hello from a template", Body = "Dear friend" });
        string file = Path.Combine(kit.DataDir, "notes.txt");
        File.WriteAllText(file, "attached text");
        var window = kit.Open();

        Click(MainMenu(window, S.GetString341(), S.GetString343()));
        var compose = Owned<ComposeWindow>(window);
        WindowTestKit.Pump();
        // The From combo lists the kit's account as "Alice <alice@localhost>".
        Assert.Contains(WindowTestKit.Find<ComboBox>(compose).GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Alice <alice@localhost>");
        var input = Boxes(To(compose)).Single();
        input.Focus();
        input.Text = "car";
        WindowTestKit.Pump();
        // Typing "car" in the recipient box and pressing Enter completes it to the stored contact
        // Carol; the expected text comes from MailboxAddress.ToString, so it follows MimeKit's
        // address format.
        compose.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        WindowTestKit.Pump();
        Assert.Equal(new MailboxAddress("Carol", "compose@localhost").ToString(), To(compose).Text);

        // With the caret at 0, the template's body must end up at the start of the body.
        Body(compose).CaretIndex = 0;
        Click(Entry(ComposeMenu(compose), "Edit", "Templates", "Greeting"));
        Assert.Equal("Hello from a template", Subject(compose).Text);
        Assert.StartsWith("Dear friend", Body(compose).Text);
        // The file is attached by path, without any file picker.
        compose.AttachFiles([file]);
        Click(Entry(ComposeMenu(compose), "Edit", "Send"));

        // Sending first opens a confirm window owned by the compose window, and that window lists
        // the attachment's name.
        var confirm = Owned<Window>(compose);
        Assert.Contains(confirm.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "notes.txt");
        Click(ButtonOf(confirm, Strings.Lookup("Compose.Send")));
        // The compose window closes once the send is done, and the checks below depend on it.
        Until(() => !compose.IsVisible);

        var sent = Assert.Single(kit.Store.GetHeaders(kit.Folder(FolderKind.Sent).Id));
        Assert.Equal("Hello from a template", sent.Subject);
        // The raw copy kept in Sent is parsed again to show the attachment was saved with its file
        // name.
        using var copy = MessageParser.Load(kit.Store.GetRaw(sent.Id)!);
        Assert.Equal("notes.txt", Assert.Single(copy.Attachments).ContentDisposition.FileName);
        // The message reached the compose@localhost server inbox unread, and no draft is left
        // behind.
        Assert.Contains(("Hello from a template", false), await servers.List("compose"));
        Assert.Empty(kit.Store.GetHeaders(kit.Folder(FolderKind.Drafts).Id));
    }

    [AvaloniaFact]
    public void Reply_reply_all_and_forward_fill_the_window_from_the_selected_message()
    {
        using var kit = Kit();
        var m = new MimeMessage { Subject = "Plans", MessageId = "plans@example.org" };
        m.From.Add(MailboxAddress.Parse("Bob <bob@example.org>"));
        m.To.AddRange([MailboxAddress.Parse("alice@localhost"), MailboxAddress.Parse("dave@example.org")]);
        m.Cc.Add(MailboxAddress.Parse("erin@example.org"));
        var body = new BodyBuilder { TextBody = "Line one" };
        body.Attachments.Add("plan.txt", "the plan"u8.ToArray());
        m.Body = body.ToMessageBody();
        // The message to reply to has two To addresses, one Cc address and a plan.txt attachment,
        // and is the only message in the Inbox.
        kit.Store.AddMessage(MessageParser.Parse(m), kit.Folder(FolderKind.Inbox), 0, false);
        var window = kit.Open();
        kit.ViewModel!.SelectedMessage = kit.ViewModel.Messages.Single();
        WindowTestKit.Pump();

        ComposeWindow Run(string entry)
        {
            Click(MainMenu(window, S.GetString341(), entry));
            var c = Owned<ComposeWindow>(window);
            WindowTestKit.Pump();
            return c;
        }
        // Reads the first two recipient boxes as bare addresses joined by ", " and adds the
        // subject text.
        string[] Fields(ComposeWindow c) => [.. c.GetVisualDescendants().OfType<RecipientBox>().Take(2)
            .Select(r => string.Join(", ", Compose.ParseAddresses(r.Text, "").Mailboxes.Select(m => m.Address))), Subject(c).Text ?? ""];

        var reply = Run(S.GetString344());
        // A reply goes only to the sender, Bob, with "Re: " before the subject and the original
        // text quoted with "> ".
        Assert.Equal(["bob@example.org", "", "Re: Plans"], Fields(reply));
        Assert.Contains("> Line one", Body(reply).Text);
        reply.Close();
        var all = Run(S.GetString345());
        // Reply-all keeps Bob and dave in To and erin in Cc but drops alice@localhost, the kit's
        // own address.
        Assert.Equal(["bob@example.org, dave@example.org", "erin@example.org", "Re: Plans"], Fields(all));
        all.Close();
        var forward = Run(S.GetString346());
        // A forward has no recipients and a "Fwd: " subject, and keeps plan.txt as a button in the
        // window.
        Assert.Equal(["", "", "Fwd: Plans"], Fields(forward));
        Assert.Contains(forward.GetVisualDescendants().OfType<Button>(), b => (b.Content as string)?.Contains("plan.txt") == true);
    }

    [AvaloniaFact]
    public async Task A_saved_draft_reopens_from_Drafts_and_leaves_it_when_sent()
    {
        using var kit = Kit();
        var window = kit.Open();
        // Without a confirm step, Ctrl+Enter below sends at once.
        kit.ViewModel!.ConfirmSend = false;
        Click(MainMenu(window, S.GetString341(), S.GetString343()));
        var compose = Owned<ComposeWindow>(window);
        To(compose).Text = "compose@localhost";
        Subject(compose).Text = "Kept as draft";
        // Ctrl+S stores the draft before KeyPress returns, so the Drafts check needs no wait.
        compose.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        var drafts = kit.Folder(FolderKind.Drafts);
        Assert.Equal("Kept as draft", Assert.Single(kit.Store.GetHeaders(drafts.Id)).Subject);
        compose.Close();
        WindowTestKit.Pump();
        Assert.False(compose.IsVisible);

        // The Drafts node must be selected so that the message list shows the draft to reopen.
        kit.ViewModel.SelectedNode = kit.ViewModel.Tree.Single().Children.Single(n => n.Folder?.Kind == FolderKind.Drafts);
        WindowTestKit.Pump();
        kit.ViewModel.SelectedMessage = kit.ViewModel.Messages.Single();
        Click(MainMenu(window, S.GetString341(), S.GetString347()));
        var reopened = Owned<ComposeWindow>(window);
        // Reopening builds a new window and fills its recipient and subject from the stored draft.
        Assert.NotSame(compose, reopened);
        Assert.Equal(("compose@localhost", "Kept as draft"), (To(reopened).Text, Subject(reopened).Text));

        reopened.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Until(() => !reopened.IsVisible);
        // Sending a reopened draft removes it from Drafts and files one copy in Sent.
        Assert.Empty(kit.Store.GetHeaders(drafts.Id));
        Assert.Single(kit.Store.GetHeaders(kit.Folder(FolderKind.Sent).Id));
        Assert.Contains(("Kept as draft", false), await servers.List("compose"));
    }

    [AvaloniaFact]
    public void An_invalid_address_is_refused_with_its_message_before_any_confirming()
    {
        using var kit = Kit();
        var window = kit.Open();
        Click(MainMenu(window, S.GetString341(), S.GetString343()));
        var compose = Owned<ComposeWindow>(window);
        To(compose).Text = "bob@";
        Click(Entry(ComposeMenu(compose), "Edit", "Send"));
        WindowTestKit.Pump();

        // The expected status text comes from Compose.Build with the same address, so the test
        // does not depend on the message's wording.
        var refused = Assert.Throws<FormatException>(() => Compose.Build(new Draft { From = kit.Account, To = "bob@" }));
        Assert.Equal(refused.Message, Status(compose));
        Assert.True(compose.IsVisible);
        // The refusal comes before the confirm window, so nothing is owned by the compose window
        // and nothing is sent.
        Assert.Empty(compose.OwnedWindows);
        Assert.Empty(kit.Store.GetHeaders(kit.Folder(FolderKind.Sent).Id));
    }

    [AvaloniaFact]
    public void Contacts_window_searches_adds_edits_deletes_and_composes_to_the_picked_contact()
    {
        using var kit = Kit();
        kit.Store.SaveContact("ann@example.org", "Ann");
        kit.Store.SaveContact("ben@example.org", "Ben");
        var window = kit.Open();
        // The contacts window opens from the context menu of the ListBox named by GetString296.
        Click(Entry(window.FindControl<ListBox>(S.GetString296())!.ContextMenu!, S.GetString409()));
        var contacts = Owned<ContactsWindow>(window);
        WindowTestKit.Pump();
        var list = WindowTestKit.Find<ListBox>(contacts);
        var search = Boxes(contacts).First();
        List<Contact> Shown() => list.Items.OfType<Contact>().ToList();
        // Pick clears any selection before adding the contact, so exactly one is selected.
        void Pick(string email) { list.SelectedItems!.Clear(); list.SelectedItems.Add(Shown().Single(c => c.Email == email)); }
        // Returns the edit dialog after its save click, so the caller can see whether it closed.
        Window Edit(string button, string name, string email)
        {
            Click(ButtonOf(contacts, button));
            var dialog = Owned<Window>(contacts);
            var boxes = Boxes(dialog);
            (boxes[0].Text, boxes[1].Text) = (name, email);
            Click(ButtonOf(dialog, S.SaveDraft()));
            WindowTestKit.Pump();
            return dialog;
        }

        search.Text = "ben";
        WindowTestKit.Pump();
        Assert.Equal(["ben@example.org"], Shown().Select(c => c.Email));
        search.Text = "";
        WindowTestKit.Pump();
        // A valid new contact closes its dialog and is stored under its address.
        Assert.False(Edit(S.New(), "Cleo", "cleo@example.org").IsVisible);
        Assert.Equal("Cleo", kit.Store.FindContact("cleo@example.org")?.Name);

        Pick("cleo@example.org");
        var dialog = Edit(S.Edit(), "Cleo", "cleo@");
        // The expected error is the text ParseAddresses throws for "cleo@"; the dialog stays open
        // and shows it.
        string refused = Assert.Throws<FormatException>(() => Compose.ParseAddresses("cleo@", S.To())).Message;
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == refused);
        Boxes(dialog)[1].Text = "cleo@example.net";
        Click(ButtonOf(dialog, S.SaveDraft()));
        // Saving the corrected address replaces the contact's old address rather than adding a
        // second contact.
        Assert.Null(kit.Store.FindContact("cleo@example.org"));
        Assert.Equal("Cleo", kit.Store.FindContact("cleo@example.net")?.Name);

        Pick("ben@example.org");
        // Deleting takes effect at once, in the store and in the shown list, with no confirm step.
        Click(ButtonOf(contacts, S.Delete()));
        Assert.Null(kit.Store.FindContact("ben@example.org"));
        Assert.DoesNotContain(Shown(), c => c.Email == "ben@example.org");

        Pick("ann@example.org");
        Click(ButtonOf(contacts, S.GetString657()));
        // The compose window for the picked contact is owned by the main window, not by the
        // contacts window.
        var compose = Owned<ComposeWindow>(window);
        Assert.Equal(new MailboxAddress("Ann", "ann@example.org").ToString(), To(compose).Text);
    }

    [AvaloniaFact]
    public void Templates_window_adds_edits_and_deletes_and_the_compose_menu_follows()
    {
        using var kit = Kit();
        var window = kit.Open();
        Click(MainMenu(window, S.GetString375(), S.GetString378()));
        var templates = Owned<TemplatesWindow>(window);
        WindowTestKit.Pump();
        var list = WindowTestKit.Find<ListBox>(templates);
        void Save(string name)
        {
            var boxes = Boxes(templates);
            (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (name, "Subject " + name, "Body " + name);
            // Fills name, subject and body in the first three text boxes and clicks GetString131.
            Click(ButtonOf(templates, S.GetString131()));
        }
        List<string> Stored() => kit.Store.GetTemplates().Select(t => t.Name).ToList();

        Click(ButtonOf(templates, S.GetString130()));
        Save("Weekly");
        Assert.Equal(["Weekly"], Stored());
        // With no GetString130 click in between, this save overwrites the template just saved, so
        // the store still has one template, now called "Weekly report".
        Save("Weekly report");
        Click(ButtonOf(templates, S.GetString130()));
        Save("Spare");
        Assert.Equal(["Weekly report", "Spare"], Stored());
        list.SelectedItem = list.Items.OfType<Template>().Single(t => t.Name == "Spare");
        // GetString115 removes the selected template, Spare, and leaves the other with the body of
        // its last save.
        Click(ButtonOf(templates, S.GetString115()));
        Assert.Equal(["Weekly report"], Stored());
        Assert.Equal("Body Weekly report", kit.Store.GetTemplates()[0].Body);
        Click(ButtonOf(templates, S.GetString116()));
        WindowTestKit.Pump();

        Click(MainMenu(window, S.GetString341(), S.GetString343()));
        var compose = Owned<ComposeWindow>(window);
        // The compose window's Edit > Templates submenu is built from the store, so it lists the
        // kept template and not the deleted one.
        var names = Entry(ComposeMenu(compose), "Edit", "Templates").Items.OfType<MenuItem>().Select(i => i.Header as string);
        Assert.Contains("Weekly report", names);
        Assert.DoesNotContain("Spare", names);
    }
}
