/*
 * Exercises search, sorting, folder commands, trash, mbox export and import, and the rules window
 * through a headless MainWindow over a WindowTestKit store with no mail server. Menu walks the
 * main menu by header text; Choose opens each parent menu and clicks the target with simulated
 * mouse input, while the Click overloads raise click events directly. Dialogs are taken as the
 * newest window their owner holds, and Prompt answers a one-box dialog with OK. Where the program
 * opens a file picker, the test calls the view model's export or import method with a path itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Xunit;
using ST = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>Search and sort, folders, and the rules window, driven through the main window.</summary>
public class FoldersAndRulesTests
{
    /// <summary>
    /// Raises the click event without any mouse input, then pumps so that what the click starts has
    /// run before the test goes on.
    /// </summary>
    static void Click(MenuItem item) { item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); WindowTestKit.Pump(); }

    static void Click(Visual root, string text)
    {
        WindowTestKit.Find<Button>(root, b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        WindowTestKit.Pump();
    }

    /// <summary>The main menu's entry reached through the given headers.</summary>
    static MenuItem Menu(Window w, params string[] path)
    {
        // Starts at the top-level items; each header picks the single matching child, and the last
        // one reached is returned.
        IEnumerable<MenuItem> items = w.FindControl<Menu>(ST.GetString287())!.Items.OfType<MenuItem>();
        MenuItem item = null!;
        foreach (var h in path) { item = items.Single(m => m.Header as string == h); items = item.Items.OfType<MenuItem>(); }
        return item;
    }

    /// <summary>Opens the menus on the way and clicks the entry with the mouse, as a user does.</summary>
    static void Choose(Window w, params string[] path)
    {
        // For a path (A, B, C) this opens A, then A > B, so that C is laid out and has bounds
        // before it is clicked.
        for (int i = 1; i < path.Length; i++) { Menu(w, path[..i]).Open(); WindowTestKit.Pump(); }
        var item = Menu(w, path);
        // Clicks 10 pixels in from the entry's left edge at half its height, in window
        // coordinates; if the entry cannot be placed in the window, .Value throws.
        var at = item.TranslatePoint(new Point(10, item.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        WindowTestKit.Pump();
    }

    /// <summary>The newest window the given one owns (a dialog it opened).</summary>
    static Window Dialog(Window owner) { WindowTestKit.Pump(); return owner.OwnedWindows.Last(); }

    static string Text(Window dialog) => WindowTestKit.Find<TextBlock>(dialog, t => t.Text is { Length: > 0 }).Text!;

    static List<string> Rows(MainWindow w) => w.FindControl<ListBox>(ST.GetString296())!.Items.OfType<MessageRow>().Select(r => r.Subject).ToList();

    /// <summary>
    /// Writes the answer into the dialog's first text box and confirms with the button labelled by
    /// Strings.Lookup("Dialog.Ok").
    /// </summary>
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
        // This message matches "report" only in its body, so the search also looks at bodies.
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
        // Only the set of rows is checked, so the rows are sorted before the compare.
        Assert.Equal(new[] { "Holiday photos", "Quarterly report" }, Rows(window).OrderBy(s => s));
        Assert.True(kit.ViewModel!.IsSearching);

        // Escape ends the search and the whole folder shows again.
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
        // Delta replies to Alpha through In-Reply-To, which the threaded order below uses.
        kit.AddMail("Delta", inReplyTo: kit.Store.GetHeader(alpha)!.MessageId);
        var window = kit.Open();
        void Sort(string entry) => Choose(window, ST.GetString362(), ST.GetString365(), entry);

        Sort(ST.GetString366());
        Assert.Equal(new[] { "Alpha", "Beta", "Delta", "Gamma" }, Rows(window));
        Sort(ST.GetString367());
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, Rows(window));
        // Given the dating rule noted below, Beta is newest, then Alpha, Gamma and Delta; this
        // order lists the roots Gamma, Alpha, Beta oldest first and places Delta under Alpha at
        // depth 1.
        Sort(ST.GetString369());
        Assert.Equal(new[] { "Gamma", "Alpha", "Delta", "Beta" }, Rows(window));
        Assert.Equal(1, kit.ViewModel!.Messages[2].Depth);
        // AddMail dates each mail a minute before the one added before it.
        Sort(ST.GetString368());
        Assert.Equal(new[] { "Delta", "Gamma", "Alpha", "Beta" }, Rows(window));
        Assert.True(Menu(window, ST.GetString362(), ST.GetString365(), ST.GetString368()).IsChecked);
        // GetString370 flips the direction: the date order Delta, Gamma, Alpha, Beta becomes Beta,
        // Alpha, Gamma, Delta.
        Sort(ST.GetString370());
        Assert.False(kit.ViewModel.Ascending);
        Assert.Equal(new[] { "Beta", "Alpha", "Gamma", "Delta" }, Rows(window));
        // Choosing the subject order again keeps the descending direction: Gamma, Delta, Beta,
        // Alpha.
        Sort(ST.GetString366());
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, Rows(window));

        // A new view model over the same store finds the subject order, descending.
        kit.ViewModel.Dispose();
        // The choice is read back from the store, so a new view model starts in subject order,
        // descending.
        using var again = new MainViewModel(kit.Store);
        Assert.Equal((SortMode.Subject, false), (again.SortMode, again.Ascending));
        Assert.Equal(new[] { "Gamma", "Delta", "Beta", "Alpha" }, again.Messages.Select(r => r.Subject));
    }

    [AvaloniaFact]
    public void Folders_are_created_renamed_and_deleted_and_a_taken_name_is_refused()
    {
        using var kit = new WindowTestKit();
        var window = kit.Open();
        string file = ST.GetString81();

        Choose(window, file, ST.GetString327());
        Prompt(window, "Projects");
        var folder = kit.Store.GetFolders(kit.Account.Id).Single(f => f.Name == "Projects");
        // A new folder becomes the current folder.
        Assert.Equal(folder.Id, kit.ViewModel!.CurrentFolder!.Id);

        Choose(window, file, ST.GetString327());
        Prompt(window, "Inbox");
        // A name already taken makes a dialog with GetString670's text, and no second Inbox is
        // created.
        var info = Dialog(window);
        Assert.Equal(ST.GetString670(), Text(info));
        Click(info, Strings.Lookup("Dialog.Ok"));
        Assert.Single(kit.Store.GetFolders(kit.Account.Id), f => f.Name == "Inbox");

        Choose(window, file, ST.GetString328());
        Prompt(window, "Plans");
        Assert.Equal("Plans", kit.Store.GetFolder(folder.Id)!.Name);
        // The tree node's label follows the rename at once.
        Assert.Contains(kit.ViewModel.Tree[0].Children, n => n.Label == "Plans");

        Choose(window, file, ST.GetString329());
        // Deleting needs a confirm click on GetString115, then the folder leaves the store and the
        // tree.
        Click(Dialog(window), ST.GetString115());
        Assert.Null(kit.Store.GetFolder(folder.Id));
        Assert.DoesNotContain(kit.ViewModel.Tree[0].Children, n => n.Label == "Plans");
    }

    [AvaloniaFact]
    public async Task Trash_is_emptied_and_a_folder_goes_out_to_mbox_and_into_another()
    {
        using var kit = new WindowTestKit();
        kit.AddMail("Old one", kind: FolderKind.Trash);
        kit.AddMail("Keep me");
        kit.AddMail("Me too");
        var window = kit.Open();
        var vm = kit.ViewModel!;
        var tree = window.FindControl<TreeView>(ST.GetString294())!;
        MenuItem TreeMenu(string header) => tree.ContextMenu!.Items.OfType<MenuItem>().Single(m => m.Header as string == header);

        // The tree's context menu acts on the selected node, so Trash is selected first.
        tree.SelectedItem = vm.Tree[0].Children.Single(n => n.Folder!.Kind == FolderKind.Trash);
        WindowTestKit.Pump();
        Click(TreeMenu(ST.GetString402()));
        Click(Dialog(window), ST.GetString115());
        Assert.Empty(kit.Store.GetHeaders(kit.Folder(FolderKind.Trash).Id));

        // Export and import start with a file picker, which has no files here; the picked path goes on to the view model.
        tree.SelectedItem = vm.Tree[0].Children.Single(n => n.Folder!.Kind == FolderKind.Inbox);
        WindowTestKit.Pump();
        Click(TreeMenu(ST.GetString331()));
        string mbox = Path.Combine(kit.DataDir, "inbox.mbox");
        await vm.ExportFolderAsync(vm.CurrentFolder!, mbox);
        // Each exported message begins with a "From " line, so two messages give two such lines.
        Assert.Equal(2, File.ReadAllLines(mbox).Count(l => l.StartsWith("From ")));

        // Mail already in the account is skipped as a duplicate, so the inbox goes first.
        kit.Store.DeleteAllInFolder(kit.Folder(FolderKind.Inbox).Id);
        var restored = kit.Store.EnsureFolder(kit.Account.Id, "Restored", null, FolderKind.Normal);
        // Reloading with the new folder's id makes it the current folder, and the import below
        // puts its messages there.
        vm.ReloadTree(restored.Id);
        Choose(window, ST.GetString81(), ST.GetString333());
        await vm.ImportAsync([mbox]);
        Assert.Equal(new[] { "Keep me", "Me too" }, kit.Store.GetHeaders(restored.Id).Select(h => h.Subject).Order());
        // The list shows the current folder, now holding both imported messages.
        Assert.Equal(2, Rows(window).Count);
    }

    [AvaloniaFact]
    public void Rules_window_adds_edits_reorders_deletes_and_applies_rules_to_the_inbox()
    {
        using var kit = new WindowTestKit();
        long hi = kit.AddMail("Hi", from: "Bob <bob@example.org>");
        long report = kit.AddMail("Quarterly numbers", from: "Carol <carol@example.org>");
        var bobs = kit.Store.EnsureFolder(kit.Account.Id, "Bob", null, FolderKind.Normal);
        var reports = kit.Store.EnsureFolder(kit.Account.Id, "Reports", null, FolderKind.Normal);
        var window = kit.Open();
        Choose(window, ST.GetString375(), ST.GetString381());
        var rules = Dialog(window);
        var list = WindowTestKit.Find<ListBox>(rules);

        // A null field or target leaves that combo as the dialog set it; the target folder is
        // matched by Id within the combo's own items, and the pattern box is the one with
        // GetString620 as its watermark.
        void Editor(string? field, string text, Folder? target)
        {
            var d = Dialog(rules);
            var boxes = d.GetVisualDescendants().OfType<ComboBox>().ToList();
            if (field != null) boxes[0].SelectedItem = field;
            if (target != null) boxes[1].SelectedItem = ((IEnumerable<Folder>)boxes[1].ItemsSource!).Single(f => f.Id == target.Id);
            WindowTestKit.Find<TextBox>(d, t => t.Watermark == ST.GetString620()).Text = text;
            Click(d, ST.Common_Ok());
        }

        Click(rules, ST.Rules_Add());
        Editor(ST.Rules_FieldFrom(), "bob", bobs);
        Click(rules, ST.Rules_Add());
        Editor(ST.Rules_FieldSubject(), "quarterly", reports);
        Assert.Equal(2, list.ItemCount);

        list.SelectedIndex = 0;
        Click(rules, ST.Rules_Edit());
        // Only the pattern changes; the stored field and folder stay as first saved.
        Editor(null, "bob@example.org", null);
        var saved = kit.Store.GetRules(kit.Account.Id);
        Assert.Equal((RuleField.From, "bob@example.org", bobs.Id), (saved[0].Field, saved[0].Pattern, saved[0].FolderId));
        Assert.Equal((RuleField.Subject, reports.Id), (saved[1].Field, saved[1].FolderId));

        list.SelectedIndex = 1;
        // Moving the second rule up changes the stored order at once, and the moved rule stays
        // selected.
        Click(rules, ST.Rules_Up());
        Assert.Equal(new[] { "quarterly", "bob@example.org" }, kit.Store.GetRules(kit.Account.Id).Select(r => r.Pattern));
        // Delete removes the selected rule, now "quarterly", and leaves the From rule.
        Click(rules, ST.Rules_Delete());
        Assert.Equal("bob@example.org", Assert.Single(kit.Store.GetRules(kit.Account.Id)).Pattern);
        Assert.Equal(1, list.ItemCount);

        // Applying the rules moves Bob's message to the Bob folder; the report stays in the Inbox
        // because its rule is gone.
        Click(rules, ST.Rules_ApplyNow());
        Assert.Equal(bobs.Id, kit.Store.GetHeader(hi)!.FolderId);
        Assert.Equal(kit.Folder(FolderKind.Inbox).Id, kit.Store.GetHeader(report)!.FolderId);
        Click(rules, ST.Rules_Close());
        Assert.Empty(window.OwnedWindows);
        // After the rules window closes, the Inbox list shows only the message no rule moved.
        Assert.Equal(new[] { "Quarterly numbers" }, Rows(window));
    }
}
