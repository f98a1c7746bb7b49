/*
 * A modal contact picker and editor backed by a MailStore. The list shows contacts matching the
 * search box and refills when the window opens and on every text change. The use button or a
 * double-tap closes the window with the selected contacts as its dialog result, and the close
 * button closes it with null. New and edit open a nested dialog that validates one address before
 * saving it to the store, and the list reloads only when that dialog reports a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccountForms;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

/// <summary>Manages the contact list: pick addresses for a recipient field, or edit entries.</summary>
public sealed class ContactsWindow : Window
{
    private readonly MailStore _store;
    private readonly TextBox _search;
    private readonly ListBox _list;

    /// <summary>
    /// useLabel only captions the button that returns the selection, so each caller picks its own
    /// wording.
    /// </summary>
    public ContactsWindow(MailStore store, string useLabel)
    {
        _store = store;
        Title = StringTable.Contacts();
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _search = new TextBox { Watermark = StringTable.SearchContacts() };
        // Multiple selection lets the use button return several contacts and lets delete remove
        // several at once, while edit takes only the first one selected.
        _list = new ListBox { Height = 340, SelectionMode = SelectionMode.Multiple };
        _list.ItemTemplate = new FuncDataTemplate<Contact>((c, _) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.GetString603()),
            Children =
            {
                new TextBlock {
                    // Contacts with Saved set get a marker in the first column; others, and a null
                    // item, get empty text.
                    Text = c?.Saved == true ? StringTable.GetString604() : string.Empty,
                    Foreground = Brushes.DarkOrange,
                },
                new TextBlock { Text = c?.Name, TextTrimming = TextTrimming.CharacterEllipsis, [Grid.ColumnProperty] = 1 },
                new TextBlock { Text = c?.Email, Foreground = Brushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis, [Grid.ColumnProperty] = 2 },
            },
        });

        var use = ControlFactory.CreateButton(useLabel, true, false);
        var close = ControlFactory.CreateButton(StringTable.Close(), false, true);
        var add = ControlFactory.CreateButton(StringTable.New(), false, false);
        var edit = ControlFactory.CreateButton(StringTable.Edit(), false, false);
        var delete = ControlFactory.CreateButton(StringTable.Delete(), false, false);

        var bottom = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        var right = ControlFactory.CreateStack(new Control[] { use, close });
        DockPanel.SetDock(right, Dock.Right);
        bottom.Children.Add(right);
        bottom.Children.Add(ControlFactory.CreateStack(new Control[] { add, edit, delete }));

        Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 6,
            Children = { _search, _list, ControlFactory.CreateCaption(StringTable.ContactHelp()), bottom } };

        _search.TextChanged += (_, _) => Reload();
        // Unlike the double-tap handler, this click does not check the selection, so with nothing
        // selected the caller gets an empty list rather than null.
        use.Click += (_, _) => Close(SelectedContacts());
        close.Click += (_, _) => Close(null);
        // Passing null makes the dialog create a new entry, which is saved with id 0.
        add.Click += async (_, _) => { if (await EditContactAsync(null)) Reload(); };
        edit.Click += async (_, _) =>
        {
            var c = SelectedContacts().FirstOrDefault();
            if (c != null && await EditContactAsync(c)) Reload();
        };
        delete.Click += (_, _) =>
        {
            // SelectedContacts builds a new list, so the loop does not walk the live selection
            // while contacts are being deleted.
            foreach (var c in SelectedContacts()) store.DeleteContact(c.Id);
            Reload();
        };
        _list.DoubleTapped += (_, _) => { if (SelectedContacts().Count > 0) Close(SelectedContacts()); };
        // The list is first filled here, when the window opens, rather than in the constructor.
        Opened += (_, _) => { Reload(); _search.Focus(); };
    }

    /// <summary>The selected contacts as a list (never null), for the "Use" result.</summary>
    private List<Contact> SelectedContacts() =>
        _list.SelectedItems?.OfType<Contact>().ToList() ?? new List<Contact>();

    private void Reload()
    {
        var q = _search.Text ?? string.Empty;
        // Results are capped at 2000, and an empty search box passes an empty query to the store.
        _list.ItemsSource = _store.SearchContacts(q, 2000);
    }

    private async System.Threading.Tasks.Task<bool> EditContactAsync(Contact? contact)
    {
        var name = new TextBox { Text = contact?.Name ?? string.Empty, Watermark = StringTable.GetString606() };
        var email = new TextBox { Text = contact?.Email ?? string.Empty, Watermark = StringTable.GetString607() };
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };

        var save = ControlFactory.CreateButton(StringTable.SaveDraft(), true, false);
        var cancel = ControlFactory.CreateButton(StringTable.Cancel(), false, true);
        var dialog = new Window
        {
            Title = contact == null ? StringTable.GetString609() : StringTable.GetString608(),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(18),
                Spacing = 6,
                Children =
                {
                    ControlFactory.CreateFormGrid(new (string, Control)[]
                    {
                        (StringTable.NameHeader(), name),
                        (StringTable.To(), email),
                    }),
                    error,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                        Children = { save, cancel },
                    },
                },
            },
        };

        // This stays false if the dialog is cancelled or closed from its title bar, so the caller
        // skips its reload.
        var saved = false;
        save.Click += (_, _) =>
        {
            var address = (email.Text ?? string.Empty).Trim();
            try
            {
                var ok = Compose.ParseAddresses(address, StringTable.To()).Mailboxes.Count() == 1 && !address.Contains('<');
                if (!ok) throw new FormatException(StringTable.GetString605());
            }
            catch (FormatException ex) { error.Text = ex.Message; return; }
            // The address is stored trimmed but the name is not. An id of 0 marks a new contact,
            // and any other id updates that existing entry.
            _store.SaveContact(address, name.Text ?? string.Empty, contact?.Id ?? 0);
            saved = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Opened += (_, _) => name.Focus();
        // Awaiting the dialog until it closes means saved is read only after the save handler has
        // run.
        await dialog.ShowDialog(this);
        return saved;
    }
}
