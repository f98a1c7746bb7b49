/*
 * Lets the user view, add, edit, delete and reorder one account's mail rules, and run them against
 * the inbox. All reads and writes go straight to the MailStore, and the list is rebuilt from the
 * store after each change. Edit opens a modal dialog per rule, where the user can also create a
 * local folder as the rule's target. A shared _changed flag records any store change and becomes
 * the window's result when it closes, whichever way the user closes it.
 */
using AccountForms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

/// <summary>
/// The per-account rules editor: list, order, and a green info line.
/// Rules are kept per account in the store.
/// </summary>
public sealed class RulesWindow : Window
{
    // Indexed by RuleField (From, To, Subject).
    private static readonly string[] FieldLabels = [StringTable.Rules_FieldFrom(), StringTable.Rules_FieldBody(), StringTable.Rules_FieldSubject()];

    private readonly MailStore _store;
    private readonly Account _account;
    /// <summary>
    /// Holds RuleItem records, so each entry shows its prebuilt label through ToString.
    /// </summary>
    private readonly ListBox _list = new() { Height = 260 };
    private readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkGreen };
    /// <summary>
    /// Set by every action that writes to the store, including folder creation inside a cancelled
    /// edit dialog, and passed to Close as the result.
    /// </summary>
    private bool _changed;

    /// <summary>
    /// When prefill is given, the edit dialog for a new rule seeded with that field and text opens
    /// right after the list first loads.
    /// </summary>
    public RulesWindow(MailStore store, Account account, (RuleField field, string value)? prefill = null)
    {
        _store = store;
        _account = account;
        Title = $"{account}{StringTable.Rules_Title()}";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var add = ControlFactory.CreateButton(StringTable.Rules_Add(), false, false);
        var edit = ControlFactory.CreateButton(StringTable.Rules_Edit(), false, false);
        var delete = ControlFactory.CreateButton(StringTable.Rules_Delete(), false, false);
        var up = new Button { Content = StringTable.Rules_Up() };
        var down = new Button { Content = StringTable.Rules_Down() };
        var apply = ControlFactory.CreateButton(StringTable.Rules_ApplyNow(), false, false);
        var close = ControlFactory.CreateButton(StringTable.Rules_Close(), true, true);

        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(close);
        buttons.Children.Add(ControlFactory.CreateStack(new Control[] { add, edit, delete, up, down, apply }));

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = StringTable.Rules_Help(), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_list);
        panel.Children.Add(_info);
        panel.Children.Add(ControlFactory.CreateCaption(StringTable.Rules_Info()));
        panel.Children.Add(buttons);
        Content = panel;

        // A new Rule with Id 0 is what makes Edit pick the new-rule title.
        add.Click += async (_, _) => await Edit(new Rule { AccountId = account.Id });
        // Edit and double-tap act only when a RuleItem holding a non-null Rule is selected.
        edit.Click += async (_, _) => { if (_list.SelectedItem is RuleItem { Rule: { } rule }) await Edit(rule); };
        _list.DoubleTapped += async (_, _) => { if (_list.SelectedItem is RuleItem { Rule: { } rule }) await Edit(rule); };
        delete.Click += (_, _) =>
        {
            // Deletes without confirmation. Reload then gets the default selectId 0, so it selects
            // an item only if some rule has Id 0.
            if (_list.SelectedItem is RuleItem { Rule: { } rule }) { _store.DeleteRule(rule.Id); _changed = true; Reload(); }
        };
        up.Click += (_, _) => Reorder(-1);
        down.Click += (_, _) => Reorder(1);
        apply.Click += (_, _) =>
        {
            var applied = _store.ApplyRulesToInbox(account.Id);
            _changed = true;
            // A count of zero shows a separate message instead of the count sentence.
            _info.Text = applied != 0 ? $"{StringTable.GetString614()}{applied}{StringTable.GetString615()}" : StringTable.GetString616();
        };
        close.Click += (_, _) => Close(_changed);
        // Closes started by the user, such as the title-bar button, are cancelled and reissued
        // through Close(_changed), so the result always carries the flag. That reissued close is
        // programmatic, so it is not cancelled again.
        Closing += (_, e) => { if (!e.IsProgrammatic) { e.Cancel = true; Close(_changed); } };
        // Loading happens on Opened rather than in the constructor, so the prefilled edit dialog
        // opens over an already filled list.
        Opened += async (_, _) => { Reload(); if (prefill is { } p) await Edit(new Rule { AccountId = account.Id, Field = p.field, Pattern = p.value }); };
    }

    /// <summary>
    /// Builds each label from the field name, the pattern and the target folder's DisplayName, or
    /// from a fallback text when GetFolder finds no folder. A Field value outside 0–2 would index
    /// past FieldLabels.
    /// </summary>
    private void Reload(long selectId = 0)
    {
        var items = _store.GetRules(_account.Id).Select(r =>
            new RuleItem(r, $"{FieldLabels[(int)r.Field]}{StringTable.GetString617()}{r.Pattern}{StringTable.GetString618()}{_store.GetFolder(r.FolderId)?.DisplayName ?? StringTable.GetString619()}")).ToList();
        _list.ItemsSource = items;
        _list.SelectedItem = items.FirstOrDefault(i => i.Rule.Id == selectId);
    }

    /// <summary>
    /// Swaps the selected rule with its neighbour. With [A,B,C] and B selected, Up gives i=1 and
    /// j=0, so the list becomes [B,A,C] with Sort values 1, 2 and 3. It does nothing at either end,
    /// or when the selected rule is no longer in the store.
    /// </summary>
    private void Reorder(int delta)
    {
        if (_list.SelectedItem is not RuleItem { Rule: { } rule }) return;
        var rules = _store.GetRules(_account.Id);
        var i = rules.FindIndex(r => r.Id == rule.Id);
        var j = i + delta;
        if (i < 0 || j < 0 || j >= rules.Count) return;
        (rules[i], rules[j]) = (rules[j], rules[i]);
        // Renumbering and saving every rule, not just the swapped pair, keeps Sort values
        // contiguous from 1 even if the stored values had gaps or duplicates.
        for (var k = 0; k < rules.Count; k++) { rules[k].Sort = k + 1; _store.SaveRule(rules[k]); }
        _changed = true;
        Reload(rule.Id);
    }

    /// <summary>
    /// Eligible targets are Normal folders with no ServerPath, plus any Junk folder.
    /// </summary>
    private List<Folder> Targets() =>
        _store.GetFolders(_account.Id).Where(f => f is { Kind: FolderKind.Normal, ServerPath: null } or { Kind: FolderKind.Junk }).ToList();

    /// <summary>Create-or-edit one rule (field / contains text / move-to folder).</summary>
    private async Task Edit(Rule rule)
    {
        // The combo index is the numeric RuleField, so a new rule starts at the enum's default
        // member.
        var field = new ComboBox { ItemsSource = FieldLabels, SelectedIndex = (int)rule.Field, MinWidth = 180 };
        var value = new TextBox { Text = rule.Pattern, Watermark = StringTable.GetString620() };
        // The member's name is a hidden string: one that names no property of Folder (the string table's
        // stand-in gives entry numbers) leaves the folder's own text, Folder.ToString().
        var folder = new ComboBox { MinWidth = 220, DisplayMemberBinding = typeof(Folder).GetProperty(StringTable.GetString621()) is null ? null : new Avalonia.Data.Binding(StringTable.GetString621()) };
        var folderNew = new Button { Content = StringTable.GetString622() };
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

        // Selects the folder with the given id if it is eligible, else the first Normal folder.
        // With only Junk folders or none, nothing is selected and OK reports an error.
        void FillFolders(long selectId)
        {
            var all = Targets();
            folder.ItemsSource = all;
            folder.SelectedItem = all.FirstOrDefault(f => f.Id == selectId)
                ?? all.FirstOrDefault(f => f.Kind == FolderKind.Normal);
        }

        FillFolders(rule.FolderId);

        var dialog = new Window
        {
            Title = rule.Id == 0 ? StringTable.GetString624() : StringTable.GetString623(),
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var row = ControlFactory.CreateStack(new Control[] { folder, folderNew });
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 6 };
        panel.Children.Add(ControlFactory.CreateFormGrid(new (string, Control)[]
        {
            (StringTable.GetString625(), field),
            (StringTable.GetString626(), value),
            (StringTable.GetString627(), row),
        }));
        panel.Children.Add(ControlFactory.CreateCaption(StringTable.GetString628()));
        panel.Children.Add(error);

        var ok = ControlFactory.CreateButton(StringTable.Common_Ok(), true, false);
        var cancel = ControlFactory.CreateButton(StringTable.Common_Cancel(), false, true);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 8, 0, 0), Children = { ok, cancel } });

        dialog.Content = panel;
        folderNew.Click += async (_, _) =>
        {
            // A null result means the prompt was cancelled.
            var name = await Dialogs.Prompt(dialog, StringTable.GetString668(), StringTable.GetString669(), StringTable.Folders_Create());
            if (name is null) return;
            // An existing folder matches by Name, ignoring case under the current culture, or by
            // exact DisplayName.
            var existing = _store.GetFolders(_account.Id).FirstOrDefault(f => f.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase) || f.DisplayName == name);
            if (existing is not null)
            {
                if (Targets().Any(f => f.Id == existing.Id)) FillFolders(existing.Id);
                else error.Text = StringTable.GetString734();
                return;
            }
            _changed = true;
            // Creates a local Normal folder with no server path, which Targets accepts, and
            // selects it.
            FillFolders(_store.EnsureFolder(_account.Id, name, null, FolderKind.Normal).Id);
        };
        ok.Click += (_, _) =>
        {
            // The pattern is checked before the folder, so only the first problem is shown.
            if (string.IsNullOrWhiteSpace(value.Text)) { error.Text = StringTable.GetString612(); return; }
            if (folder.SelectedItem is not Folder target) { error.Text = StringTable.GetString613(); return; }
            // Math.Max maps an index of -1 (no selection) to the first field.
            rule.Field = (RuleField)Math.Max(0, field.SelectedIndex);
            rule.Pattern = value.Text.Trim();
            rule.FolderId = target.Id;
            _store.SaveRule(rule);
            _changed = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Opened += (_, _) => { value.Focus(); value.SelectAll(); };

        await dialog.ShowDialog(this);
        // Runs after both OK and Cancel, reselecting the rule by its Id so the list shows any
        // saved change.
        Reload(rule.Id);
    }

    private sealed record RuleItem(Rule Rule, string Label)
    {
        /// <summary>
        /// The ListBox has no item template, so this override is what it displays.
        /// </summary>
        public override string ToString() => Label;
    }
}
