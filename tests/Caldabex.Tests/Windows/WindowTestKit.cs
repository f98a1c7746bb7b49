using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using MimeKit;

[assembly: AvaloniaTestApplication(typeof(Caldabex.Tests.Windows.TestAppBuilder))]
// The window tests share process-wide settings (the licence marker's variable, Licensing.BaseUrl).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Caldabex.Tests.Windows;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Caldabex.App.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A new data folder with a store, one local account and its mail, and the main window over it.</summary>
public sealed class WindowTestKit : IDisposable
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("caldabex-win-").FullName;
    public MailStore Store { get; }
    public Account Account { get; }
    public MainViewModel? ViewModel { get; private set; }
    public MainWindow? Window { get; private set; }

    public WindowTestKit(Action<Account>? setup = null)
    {
        // The licence marker of this test's own data folder, so no test touches the machine's trial.
        Environment.SetEnvironmentVariable(Resources.StringTable.GetString490(), Path.Combine(DataDir, "trial.marker"));
        Store = new MailStore(DataDir);
        Account = new Account { Name = "Alice", Email = "alice@localhost", DisplayName = "Alice", Protocol = IncomingProtocol.None };
        setup?.Invoke(Account);
        Store.SaveAccount(Account);
    }

    public Folder Folder(FolderKind kind) => Store.GetFolderByKind(Account.Id, kind)!;

    public long AddMail(string subject, string from = "Bob <bob@example.org>", bool read = false, FolderKind kind = FolderKind.Inbox,
        string body = "Hello there", string? inReplyTo = null)
    {
        var m = new MimeMessage();
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse("Alice <alice@localhost>"));
        m.Subject = subject;
        m.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("example.org");
        if (inReplyTo != null) { m.InReplyTo = inReplyTo; m.References.Add(inReplyTo); }
        m.Date = DateTimeOffset.Now.AddMinutes(-Store.GetHeaders(Folder(kind).Id).Count - 1);
        m.Body = new TextPart("plain") { Text = body };
        return Store.AddMessage(MessageParser.Parse(m), Folder(kind), 0, read);
    }

    public MainWindow Open()
    {
        ViewModel = new MainViewModel(Store);
        Window = new MainWindow(ViewModel, KeyMap.Load(DataDir));
        Window.Show();
        Pump();
        return Window;
    }

    /// <summary>Runs what the dispatcher has queued, as the program's loop would between input events.</summary>
    public static void Pump()
    {
        for (int i = 0; i < 5; i++) { Dispatcher.UIThread.RunJobs(); AvaloniaHeadlessPlatform.ForceRenderTimerTick(); }
    }

    /// <summary>Pumps the dispatcher until the condition holds (work on other threads posts back to it).</summary>
    public static void Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(20)) Pump();
        Xunit.Assert.True(done());
    }

    /// <summary>Clicks a button or a menu entry.</summary>
    public static void Click(Interactive c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    public void Dispose()
    {
        foreach (var w in Window?.OwnedWindows.ToList() ?? []) w.Close();
        Window?.Close();
        ViewModel?.Dispose();
        Store.Dispose();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
