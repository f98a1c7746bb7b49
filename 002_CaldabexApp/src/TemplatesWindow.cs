/*
 * Edits message templates held in a MailStore, with a list on the left and name, subject and body
 * boxes on the right. The field current is the template being edited: ShowTemplate points it at a
 * list selection, a blank template, or the draft passed to the constructor. Save copies the boxes
 * into current before store.SaveTemplate. After a save or a delete, LoadTemplates re-reads the
 * whole list from the store and reselects by Id, because the list's items are replaced rather than
 * updated. Templates are first loaded when the window opens, not in the constructor.
 */
using System.Linq;
using AccountForms;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

/// <summary>Manage message templates — name/subject/body, create, save, delete.</summary>
public sealed class TemplatesWindow : Window
{
    private readonly MailStore store;
    private readonly ListBox templateList;
    private readonly TextBox nameBox;
    private readonly TextBox subjectBox;
    private readonly TextBox bodyBox;
    private readonly TextBlock statusText;
    /// <summary>
    /// Starts as a blank template so the handlers never see null; an Id of 0 is treated as not yet
    /// stored, and delete ignores it.
    /// </summary>
    private Template current = new();

    public TemplatesWindow(MailStore store, Template? draft = null)
    {
        this.store = store;
        Title = StringTable.GetString129();
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        templateList = new ListBox { Width = 180 };
        nameBox = new TextBox { Watermark = StringTable.GetString127() };
        subjectBox = new TextBox { Watermark = StringTable.GetString128() };
        bodyBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Height = 260,
            FontFamily = App.MonoFont,
        };
        statusText = new TextBlock { Foreground = Avalonia.Media.Brushes.DarkGreen, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var newButton = ControlFactory.CreateButton(StringTable.GetString130());
        var saveButton = ControlFactory.CreateButton(StringTable.GetString131(), isDefault: true);
        var deleteButton = ControlFactory.CreateButton(StringTable.GetString115());
        var closeButton = ControlFactory.CreateButton(StringTable.GetString116(), isCancel: true);
        var actions = new DockPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(closeButton, Avalonia.Controls.Dock.Right);
        actions.Children.Add(closeButton);
        actions.Children.Add(ControlFactory.CreateStack(newButton, saveButton, deleteButton));

        var editor = new StackPanel
        {
            Spacing = 6,
            Margin = new Avalonia.Thickness(12, 0, 0, 0),
            Children = { nameBox, subjectBox, bodyBox, statusText },
        };
        var layout = new DockPanel();
        DockPanel.SetDock(templateList, Avalonia.Controls.Dock.Left);
        layout.Children.Add(templateList);
        layout.Children.Add(editor);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 6,
            Children =
            {
                layout,
                ControlFactory.CreateCaption(StringTable.GetString132()),
                actions,
            },
        };

        // Clearing the selection, as the New button and a list reload do, raises this event with
        // no Template, which is ignored so the editor keeps its contents.
        templateList.SelectionChanged += (_, _) =>
        {
            if (templateList.SelectedItem is Template t)
                ShowTemplate(t);
        };
        newButton.Click += (_, _) =>
        {
            templateList.SelectedItem = null;
            ShowTemplate(new Template());
            nameBox.Focus();
        };
        // A blank or whitespace name stops the save with an error. Name and subject are trimmed,
        // but the body is kept exactly as typed. Reselecting by current.Id raises
        // SelectionChanged, so current becomes the freshly loaded object. If the Id is still 0
        // after saving, nothing is selected.
        saveButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nameBox.Text))
            {
                ShowStatus(StringTable.GetString629(), isError: true);
                return;
            }
            current.Name = nameBox.Text!.Trim();
            current.Subject = (subjectBox.Text ?? StringTable.GetString24()).Trim();
            current.Body = bodyBox.Text ?? StringTable.GetString24();
            this.store.SaveTemplate(current);
            LoadTemplates(current.Id);
            ShowStatus(StringTable.GetString630(), isError: false);
        };
        // Nothing happens for an unsaved template. After a delete the list is reloaded with no
        // selection and the editor is reset to a blank template.
        deleteButton.Click += (_, _) =>
        {
            if (current.Id == 0)
                return;
            this.store.DeleteTemplate(current.Id);
            LoadTemplates(0);
            ShowTemplate(new Template());
        };
        closeButton.Click += (_, _) => Close();
        // A draft takes precedence over selecting the first item. It is shown in the editor
        // without any list selection, so it stays unsaved until Save is pressed.
        Opened += (_, _) =>
        {
            LoadTemplates(0);
            if (draft is not null)
            {
                ShowTemplate(draft);
                nameBox.Focus();
                return;
            }

            if (templateList.ItemCount > 0)
                templateList.SelectedIndex = 0;
        };
    }

    private void ShowStatus(string text, bool isError = false)
    {
        statusText.Text = text;
        statusText.Foreground = isError ? Avalonia.Media.Brushes.Firebrick : Avalonia.Media.Brushes.DarkGreen;
    }

    /// <summary>
    /// A selectId of 0 leaves the new list unselected. For example, LoadTemplates(7) after saving
    /// template 7 finds it in the fresh list and selects it. An Id with no match gives null from
    /// FirstOrDefault and clears the selection.
    /// </summary>
    private void LoadTemplates(long selectId)
    {
        var templates = store.GetTemplates();
        templateList.ItemsSource = templates;
        if (selectId != 0)
            templateList.SelectedItem = templates.FirstOrDefault(t => t.Id == selectId);
    }

    /// <summary>
    /// Keeps a reference to the given instance, so a later save changes that object in place. It
    /// also clears any old status message.
    /// </summary>
    private void ShowTemplate(Template template)
    {
        current = template;
        nameBox.Text = template.Name;
        subjectBox.Text = template.Subject;
        bodyBox.Text = template.Body;
        statusText.Text = StringTable.GetString24();
    }
}
