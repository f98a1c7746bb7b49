/*
 * Checks the main window against a store filled through WindowTestKit. It covers the folder tree
 * and message list after open, a key bound in keymap.json, and the message list's context menu
 * marking a message read and unread.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Xunit;

namespace Caldabex.Tests.Windows;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Window_shows_the_account_tree_and_the_inbox_messages()
    {
        using var kit = new WindowTestKit();
        kit.AddMail("First");
        kit.AddMail("Second", read: true);
        var window = kit.Open();

        var tree = window.FindControl<TreeView>(Resources.StringTable.GetString294())!;
        // The tree holds exactly one account node, and the inbox is among its children.
        var account = Assert.Single(tree.Items.OfType<FolderNode>());
        Assert.Contains(account.Children, n => n.Folder?.Kind == FolderKind.Inbox);
        var rows = window.FindControl<ListBox>(Resources.StringTable.GetString296())!.Items.OfType<MessageRow>().Select(r => r.Subject).ToList();
        // Subjects are sorted before the comparison, so the test does not depend on the list's own
        // order.
        Assert.Equal(new[] { "First", "Second" }, rows.OrderBy(s => s));
    }

    [AvaloniaFact]
    public void A_key_bound_in_keymap_json_runs_its_command()
    {
        using var kit = new WindowTestKit();
        long id = kit.AddMail("Unread one");
        // The keymap file is written before Open, so the window loads the m binding at start. The
        // mail starts unread, so marking it read is visible.
        File.WriteAllText(Path.Combine(kit.DataDir, "keymap.json"), "{\"markRead\": [\"m\"]}");
        var window = kit.Open();
        kit.ViewModel!.SelectedMessage = kit.ViewModel.Messages.Single();

        window.KeyPress(Key.M, RawInputModifiers.None, PhysicalKey.M, "m");
        WindowTestKit.Pump();

        Assert.True(kit.Store.GetHeader(id)!.IsRead);
    }

    [AvaloniaFact]
    public void The_list_menu_marks_the_selected_message_read_and_unread()
    {
        using var kit = new WindowTestKit();
        long id = kit.AddMail("Menu one");
        var window = kit.Open();
        var list = window.FindControl<ListBox>(Resources.StringTable.GetString296())!;
        list.SelectedItem = list.Items.OfType<MessageRow>().Single();
        WindowTestKit.Pump();
        // The entries are collected once after the selection. Read is clicked before unread, so
        // each assert sees the opposite state.
        var menu = list.ContextMenu!.Items.OfType<MenuItem>().ToList();

        menu.Single(m => (string?)m.Header == Resources.StringTable.GetString407()).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(kit.Store.GetHeader(id)!.IsRead);
        menu.Single(m => (string?)m.Header == Resources.StringTable.GetString349()).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.False(kit.Store.GetHeader(id)!.IsRead);
    }
}
