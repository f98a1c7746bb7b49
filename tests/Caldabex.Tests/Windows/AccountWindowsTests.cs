/*
 * Drives the first-run wizard (MigrationWindow) and the account settings window headless under
 * Avalonia, against the shared local mail servers as user "setup". The small helpers find controls
 * by type, by button text or by position in the visual tree, and wait for dialogs the main window
 * owns. The first test goes from address detection through a refused address, a saved POP3 account
 * and an mbox import to the message list; the second saves a change, is refused an empty incoming
 * host, and deletes the account. The tests address text boxes by position, so a change in the
 * order of a form's boxes breaks them.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Caldabex.Tests.Mail;
using Xunit;
using static Caldabex.Tests.Windows.WindowTestKit;
using S = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>The setup wizard on first run and the account settings, against the local servers (user "setup").</summary>
[Collection("Mail servers")]
public class AccountWindowsTests(MailServers servers)
{
    const string Email = "setup@localhost";

    /// <summary>
    /// Every wait in this class passes 30 as the second argument to WindowTestKit.Until.
    /// </summary>
    static void Until(Func<bool> done) => WindowTestKit.Until(done, 30);
    static Button Btn(Window w, string text) => WindowTestKit.Find<Button>(w, b => b.Content as string == text);
    static List<T> All<T>(Window w) => w.GetVisualDescendants().OfType<T>().ToList();
    /// <summary>
    /// Text boxes that sit inside a ComboBox are left out, so the indices used below count only the
    /// form's own fields.
    /// </summary>
    static List<TextBox> Boxes(Window w) => All<TextBox>(w).Where(t => t.FindAncestorOfType<ComboBox>() is null).ToList();
    static bool Shows(Window w, string text) => All<TextBlock>(w).Any(t => t.Text == text);

    static Window Dialog(Window owner)
    {
        // Waits for the owner to show an owned window, pumps pending UI work, then takes the
        // newest visible one.
        Until(() => owner.OwnedWindows.Any(w => w.IsVisible));
        WindowTestKit.Pump();
        return owner.OwnedWindows.Last(w => w.IsVisible);
    }

    /// <summary>
    /// Only the entries one level below the top-level items are searched; Single throws if no
    /// header, or more than one, matches.
    /// </summary>
    static MenuItem MenuEntry(MainWindow w, string header) => w.FindControl<Menu>(S.GetString287())!.Items.OfType<MenuItem>()
        .SelectMany(m => m.Items.OfType<MenuItem>()).Single(m => (string?)m.Header == header);

    static List<string> Subjects(MainViewModel vm) => vm.Messages.Select(r => r.Subject).Order().ToList();

    [AvaloniaFact]
    public void First_run_wizard_detects_tests_saves_imports_an_mbox_and_the_tree_shows_the_mail()
    {
        // Task.Run puts the async IMAP work on the thread pool, so the blocking Wait does not
        // stand on continuations that need the test's UI thread; the message arrives unread in
        // setup's INBOX.
        Task.Run(() => servers.Put("setup", "INBOX", false, Core.Mail.Mime("On the server", to: Email))).Wait();
        using var kit = new WindowTestKit();
        // With the kit's account removed the store has no accounts, and opening the main window
        // must then bring up MigrationWindow.
        kit.Store.DeleteAccount(kit.Account.Id);
        string mbox = Path.Combine(kit.DataDir, "old.mbox");
        // An mbox file is a "From " separator line followed by the raw message.
        File.WriteAllText(mbox, "From bob@example.org Fri Mar  1 10:00:00 2024\n" + Core.Mail.Mime("From the mbox", "Bob <bob@example.org>", Email) + "\n");

        var main = kit.Open();
        var wizard = Assert.IsType<MigrationWindow>(Dialog(main));
        var next = Btn(wizard, S.GetString437());
        Click(next);
        WindowTestKit.Pump();
        var box = Boxes(wizard);   // address, password, name; in host, port, user; out host, port, user, password
        var combo = All<ComboBox>(wizard); // protocol, in security, out security

        box[0].Text = "someone@gmail.com";
        Click(Btn(wizard, S.GetDetectLabel()));
        // Detection fills the hosts without blocking the click, so the test waits for the incoming
        // host to change.
        Until(() => box[3].Text == "imap.gmail.com");
        // For a gmail address, detection also gives the SMTP host, port 465 and protocol index 0.
        Assert.Equal(("smtp.gmail.com", "465", 0), (box[6].Text, box[7].Text, combo[0].SelectedIndex));

        // An address with no domain is refused on Next: the wizard shows GetString52's text and
        // nothing is saved.
        box[0].Text = "nobody";
        Click(next);
        WindowTestKit.Pump();
        Assert.True(Shows(wizard, S.GetString52()));
        Assert.Empty(kit.Store.GetAccounts());

        box[0].Text = Email;
        box[1].Text = MailServers.Password;
        // Index 1 is the POP3 entry, as the final check on Protocol shows; both security combos
        // take SecureMode.None cast to int, so the enum's values match item positions.
        combo[0].SelectedIndex = 1;
        combo[1].SelectedIndex = combo[2].SelectedIndex = (int)SecureMode.None;
        (box[3].Text, box[4].Text, box[5].Text) = ("127.0.0.1", servers.Pop3.ToString(), "");
        (box[6].Text, box[7].Text, box[8].Text) = ("127.0.0.1", servers.Smtp.ToString(), Email);
        Click(next);
        // The account is written in the background after Next, so the test waits until exactly one
        // exists.
        Until(() => kit.Store.GetAccounts().Count == 1);

        // Import: the mbox option, and the file as the browse button would pick it
        All<RadioButton>(wizard).Single(r => r.Content as string == S.GetString428()).IsChecked = true;
        // mboxPath is a private field, so it is set by reflection; if that field name changes,
        // GetField returns null and the ! fails here.
        typeof(MigrationWindow).GetField("mboxPath", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(wizard, mbox);
        Click(next);
        // The import is finished when the Next button's label becomes GetString422.
        Until(() => next.Content as string == S.GetString422());
        Click(next);
        WindowTestKit.Pump();

        All<CheckBox>(wizard).Single(c => c.Content as string == S.GetString433()).IsChecked = true;
        Boxes(wizard).Single(t => t.Watermark == S.GetString434()).Text = "archive@localhost";
        // The only combo on this page at index 2 yields ServerKeepDays 30 in the check below.
        All<ComboBox>(wizard).Single().SelectedIndex = 2;
        Click(next);
        Until(() => !wizard.IsVisible);

        var a = kit.Store.GetAccounts().Single();
        Assert.Equal((IncomingProtocol.Pop3, servers.Pop3, Email, "archive@localhost", 30), (a.Protocol, a.InPort, a.InUser, a.BccAddress, a.ServerKeepDays));
        var tree = main.FindControl<TreeView>(S.GetString294())!;
        // The tree's only account node belongs to the new account, so no account survives from the
        // kit.
        Assert.Equal(a.Id, Assert.Single(tree.Items.OfType<FolderNode>()).Account.Id);
        // Fetching over POP3 runs after the wizard closes, so the test waits for both messages:
        // one from the mbox file and one from the server.
        Until(() => Subjects(kit.ViewModel!).Count == 2);
        Assert.Equal(["From the mbox", "On the server"], Subjects(kit.ViewModel!));
    }

    [AvaloniaFact]
    public void Account_settings_save_a_change_refuse_an_empty_host_and_delete_after_confirming()
    {
        // The kit's account reads over IMAP from the local server as setup@localhost, which the
        // delete at the end leaves out.
        using var kit = new WindowTestKit(a => (a.Protocol, a.InHost, a.InPort, a.InSecurity, a.InUser, a.InPassword) =
            (IncomingProtocol.Imap, "127.0.0.1", servers.Imap, SecureMode.None, Email, MailServers.Password));
        var main = kit.Open();

        Click(MenuEntry(main, S.GetString326()));
        var settings = Assert.IsType<AccountWindow>(Dialog(main));
        // The third form box is the display name, as the saved DisplayName shows.
        Boxes(settings)[2].Text = "Alice Cooper";
        Click(Btn(settings, "Save"));
        Until(() => !settings.IsVisible);
        Assert.Equal("Alice Cooper", kit.Store.GetAccounts().Single().DisplayName);

        Click(MenuEntry(main, S.GetString326()));
        settings = Assert.IsType<AccountWindow>(Dialog(main));
        // The fifth box is the incoming host; an empty host makes Save show the text from S.n(),
        // keep the window open and leave the stored host as it was.
        Boxes(settings)[4].Text = "";
        Click(Btn(settings, "Save"));
        WindowTestKit.Pump();
        Assert.True(settings.IsVisible);
        Assert.True(Shows(settings, S.n()));
        Assert.Equal("127.0.0.1", kit.Store.GetAccounts().Single().InHost);
        Click(Btn(settings, "Cancel"));
        // Cancel closes the window, and the next menu click needs no owned windows left.
        Until(() => main.OwnedWindows.Count == 0);

        Click(MenuEntry(main, S.GetString325()));
        // Deleting needs the GetString641 button of the confirm dialog; only then are the account
        // and its tree node gone.
        Click(Btn(Dialog(main), S.GetString641()));
        Until(() => kit.Store.GetAccounts().Count == 0);
        Assert.Empty(main.FindControl<TreeView>(S.GetString294())!.Items.OfType<FolderNode>());
    }
}
