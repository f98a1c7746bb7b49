using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Xunit;
using ST = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>Search and sort, folders, and the rules window, driven through the main window.</summary>
public class FoldersAndRulesTests
{
    static void Click(MenuItem item) { item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); WindowTestKit.Pump(); }

    static void Click(Visual root, string text)
    {
        WindowTestKit.Find<Button>(root, b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WindowTestKit.Pump();
    }

    /// <summary>The main menu's entry reached through the given headers.</summary>
    static MenuItem Menu(Window w, params string[] path)
    {
        IEnumerable<MenuItem> items = w.FindControl<Menu>(ST.GetString287())!.Items.OfType<MenuItem>();
        MenuItem item = null!;
        foreach (var h in path) { item = items.Single(m => m.Header as string == h); items = item.Items.OfType<MenuItem>(); }
        return item;
    }

    /// <summary>Opens the menus on the way and clicks the entry with the mouse, as a user does.</summary>
    static void Choose(Window w, params string[] path)
    {
        for (int i = 1; i < path.Length; i++) { Menu(w, path[..i]).Open(); WindowTestKit.Pump(); }
        var item = Menu(w, path);
        var at = item.TranslatePoint(new Point(10, item.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        WindowTestKit.Pump();
    }

    /// <summary>The newest window the given one owns (a dialog it opened).</summary>
    static Window Dialog(Window owner) { WindowTestKit.Pump(); return owner.OwnedWindows.Last(); }

    static string Text(Window dialog) => WindowTestKit.Find<TextBlock>(dialog, t => t.Text is { Length: > 0 }).Text!;

    static List<string> Rows(MainWindow w) => w.FindControl<ListBox>(ST.GetString296())!.Items.OfType<MessageRow>().Select(r => r.Subject).ToList();

    static void Prompt(Window owner, string answer)
    {
        var d = Dialog(owner);
        WindowTestKit.Find<TextBox>(d).Text = answer;
        Click(d, Strings.Lookup("Dialog.Ok"));
    }

    [AvaloniaFact]
    public void Search_narrows_the_list_and_escape_clears_it()
    {
        using var kit = new WindowTestKit();
        kit.AddMail("Quarterly report");
        kit.AddMail("Lunch plans");
        kit.AddMail("Holiday photos", body: "the report is attached");
        var window = kit.Open();

        // The toolbar's search button puts the caret into the search box.
        WindowTestKit.Find<Button>(window, b => ToolTip.GetTip(b) as string == ST.GetString397()).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WindowTestKit.Pump();
        var box = window.FindControl<TextBox>(ST.GetString292())!;
        Assert.True(box.IsFocused);
        window.KeyTextInput("report");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        WindowTestKit.Pump();
        Assert.Equal(new[] { "Holiday photos", "Quarterly report" }, Rows(window).OrderBy(s => s));
        Assert.True(kit.ViewModel!.IsSearching);

        // Enter moved the focus to the list; Escape there ends the search.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        WindowTestKit.Pump();
        Assert.False(kit.ViewModel.IsSearching);
        Assert.Equal(3, Rows(window).Count);
    }

    [AvaloniaFact]
    public void Sort_entries_order_the_list_and_the_choice_is_kept_after_a_restart()
    {
        using var kit = new WindowTestKit();
        kit.AddMail("Beta", from: "Carol <carol@example.org>");
        long alpha = kit.AddMail("Alpha", from: "Dave <dave@example.org>");
        kit.AddMail("Gamma", from: "Anna <anna@example.org>");
        kit.AddMail("Delta", inReplyTo: kit.Store.GetHeader(alpha)!.MessageId);
        var window = kit.Open();
        void Sort(string entry) => Choose(window, ST.GetString362(), ST.GetString365(), entry);

        Sort(ST.GetString366());
        Assert.Equal(new[] { "Alpha", "Beta", "Delta", "Gamma" }, Rows(window));
        Sort(ST.GetString367());
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, Rows(window));
        Sort(ST.GetString369());
        Assert.Equal(new[] { "Gamma", "Alpha", "Delta", "Beta" }, Rows(window));
        Assert.Equal(1, kit.ViewModel!.Messages[2].Depth);
        // AddMail dates each mail a minute before the one added before it.
        Sort(ST.GetString368());
        Assert.Equal(new[] { "Delta", "Gamma", "Alpha", "Beta" }, Rows(window));
        Assert.True(Menu(window, ST.GetString362(), ST.GetString365(), ST.GetString368()).IsChecked);
        Sort(ST.GetString370());
        Assert.False(kit.ViewModel.Ascending);
        Assert.Equal(new[] { "Beta", "Alpha", "Gamma", "Delta" }, Rows(window));
        Sort(ST.GetString366());
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, Rows(window));

        // A new view model over the same store finds the subject order, descending.
        kit.ViewModel.Dispose();
        using var again = new MainViewModel(kit.Store);
        Assert.Equal((SortMode.Subject, false), (again.SortMode, again.Ascending));
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, again.Messages.Select(r => r.Subject));
    }
}
