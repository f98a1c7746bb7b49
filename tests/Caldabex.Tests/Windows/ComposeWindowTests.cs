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
using S = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>The compose, contacts and templates windows, driven from the main window; mail goes through the local servers.</summary>
[Collection("Mail servers")]
public class ComposeWindowTests(MailServers servers)
{
    WindowTestKit Kit() => new(a => (a.SmtpHost, a.SmtpPort, a.SmtpSecurity) = ("127.0.0.1", servers.Smtp, SecureMode.None));

    static void Click(Interactive c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    static void Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20)) { WindowTestKit.Pump(); Thread.Sleep(20); }
        Assert.True(done());
    }

    static T Owned<T>(Window owner) where T : Window
    {
        Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>The entry reached through the headers of a menu and its sub-menus.</summary>
    static MenuItem Entry(ItemsControl menu, params string[] headers)
    {
        foreach (var h in headers) menu = menu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == h);
        return (MenuItem)menu;
    }

    static MenuItem MainMenu(MainWindow w, params string[] headers) => Entry(w.FindControl<Menu>(S.GetString287())!, headers);
    static Menu ComposeMenu(ComposeWindow c) => WindowTestKit.Find<Menu>(c);
    static Button ButtonOf(Window w, string text) => WindowTestKit.Find<Button>(w, b => b.Content as string == text);
    static List<TextBox> Boxes(Avalonia.Visual w) => w.GetVisualDescendants().OfType<TextBox>().ToList();
    static TextBox Subject(ComposeWindow c) => Boxes(c).First(b => !b.AcceptsReturn && !b.GetVisualAncestors().Any(a => a is RecipientBox or ComboBox));
    static TextBox Body(ComposeWindow c) => Boxes(c).Single(b => b.AcceptsReturn);
    static RecipientBox To(ComposeWindow c) => WindowTestKit.Find<RecipientBox>(c);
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
        var input = Boxes(To(compose)).Single();
        input.Focus();
        input.Text = "car";
        WindowTestKit.Pump();
        compose.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        WindowTestKit.Pump();
        Assert.Equal(new MailboxAddress("Carol", "compose@localhost").ToString(), To(compose).Text);

        Body(compose).CaretIndex = 0;
        Click(Entry(ComposeMenu(compose), "Edit", "Templates", "Greeting"));
        Assert.Equal("Hello from a template", Subject(compose).Text);
        Assert.StartsWith("Dear friend", Body(compose).Text);
        compose.AttachFiles([file]);
        Click(Entry(ComposeMenu(compose), "Edit", "Send"));

        var confirm = Owned<Window>(compose);
        Assert.Contains(confirm.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "notes.txt");
        Click(ButtonOf(confirm, Strings.Lookup("Compose.Send")));
        Until(() => !compose.IsVisible);

        var sent = Assert.Single(kit.Store.GetHeaders(kit.Folder(FolderKind.Sent).Id));
        Assert.Equal("Hello from a template", sent.Subject);
        using var copy = MessageParser.Load(kit.Store.GetRaw(sent.Id)!);
        Assert.Equal("notes.txt", Assert.Single(copy.Attachments).ContentDisposition.FileName);
        Assert.Contains(("Hello from a template", false), await servers.List("compose"));
        Assert.Empty(kit.Store.GetHeaders(kit.Folder(FolderKind.Drafts).Id));
    }
}
