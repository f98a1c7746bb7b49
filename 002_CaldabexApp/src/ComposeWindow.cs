/*
 * Edits one outgoing message held in a Draft object: the constructor copies the draft into the
 * form fields, and ApplyFields copies them back before every save or send. A save builds a MIME
 * message with Compose.BuildDraft, parses it and stores it through the view model's store, and the
 * store's returned id and the parsed Message-Id are kept for the next save. Change tracking
 * compares a CaptureState snapshot against savedState, which is what the half-minute timer, Ctrl S
 * and the close prompt all rely on. The sending and sent flags block saves and decide whether the
 * window may close. A successful send deletes the draft row by its Message-Id, refreshes a folder
 * and closes the window, and closing disposes the original message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AccountForms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MimeKit;
using Caldabex.Core;
using Microsoft.Data.Sqlite;

namespace Caldabex.App;

/// <summary>
/// writes a new message or a reply, forward or resend; a draft is kept in
/// store.db as a <see cref="ParsedMessage"/>.
/// </summary>
public sealed partial class ComposeWindow : Window
{
    readonly ViewModels.MainViewModel viewModel;
    readonly Draft draft;
    /// <summary>
    /// the Closed handler disposes this message, so the window owns it once it is passed in.
    /// </summary>
    readonly MimeMessage? original;
    readonly ComboBox fromBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// these are built in the constructor rather than as initializers, because each one needs the
    /// view model's store.
    /// </summary>
    readonly RecipientBox toBox, ccBox, bccBox;
    readonly TextBox subjectBox = new();
    readonly MenuItem templatesMenu = new() { Header = "Templates" };
    readonly TextBox bodyBox = new() { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
        FontFamily = App.MonoFont, FontSize = 14, BorderThickness = new Thickness(0) };
    readonly WrapPanel attachmentsPanel = new() { Margin = new Thickness(4, 2) };
    readonly TextBlock statusText = new() { Margin = new Thickness(6, 2), TextTrimming = TextTrimming.CharacterEllipsis };
    readonly Button sendButton, attachButton;
    readonly DispatcherTimer autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// whether the window was opened on an already saved draft.
    /// </summary>
    readonly bool editingDraft;

    /// <summary>
    /// the state of the fields at the last save; autosave and close compare against it.
    /// </summary>
    string savedState;

    /// <summary>
    /// the index of the row in store.db.
    /// </summary>
    public long DraftId { get; private set; }

    /// <summary>
    /// the <c>Message-Id</c> of the row at <see cref="DraftId"/>; every save
    /// passes it to the store.
    /// </summary>
    string draftMessageId = "";

    /// <summary>
    /// once set, no save runs any more and <see cref="Closing"/> lets the window go.
    /// </summary>
    bool sent;

    /// <summary>
    /// while set, no save runs and <see cref="Closing"/> keeps the window open.
    /// </summary>
    bool sending;

    /// <summary>
    /// true after a resolved prompt, so that the later close does not prompt again.
    /// </summary>
    bool closeConfirmed;

    /// <summary>
    /// draftId 0 means a new message; any other value reopens a stored row, whose Message-Id is
    /// looked up so that later saves pass it on.
    /// </summary>
    public ComposeWindow(ViewModels.MainViewModel vm, Draft draft, MimeMessage? original = null,
        long draftId = 0)
    {
        viewModel = vm;
        toBox = new RecipientBox(vm.Store);
        ccBox = new RecipientBox(vm.Store);
        bccBox = new RecipientBox(vm.Store);
        this.draft = draft;
        this.original = original;
        DraftId = draftId;
        editingDraft = draftId != 0;
        if (editingDraft) draftMessageId = vm.Store.GetHeader(draftId)?.MessageId ?? "";
        Title = string.IsNullOrEmpty(draft.Subject) ? "Write message" : draft.Subject + " — Message";
        Width = 760; Height = 640; MinWidth = 480; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // sendable accounts only.
        var froms = vm.Accounts.Where(a => a.CanSend).ToList();
        fromBox.ItemsSource = froms;
        fromBox.DisplayMemberBinding = new Avalonia.Data.Binding("DisplayCombo");
        // the draft's account is matched by Id, with the first sendable account as the fallback;
        // with no sendable account nothing is selected, and SaveDraft and SendAsync then return at
        // once.
        fromBox.SelectedItem = froms.FirstOrDefault(a => a.Id == draft.From.Id) ?? froms.FirstOrDefault();

        toBox.Text = draft.To; ccBox.Text = draft.Cc; bccBox.Text = draft.Bcc;
        // the body's line breaks become \r\n, so "a\nb" shows as "a\r\nb"; InsertTemplate converts
        // template bodies the same way.
        subjectBox.Text = draft.Subject; bodyBox.Text = draft.Body.Replace("\n", "\r\n");

        sendButton = CreateToolButton("Send", "Ctrl Enter", "Send message");
        attachButton = CreateToolButton("Attach", "Add file", "Attach a file to the message");
        var contacts = CreateToolButton("Contacts", "Recipients", "Choose recipients");
        var templates = CreateToolButton("Templates", "Insert template", "Insert a template into the message");
        sendButton.Click += async (_, _) => await SendAsync();
        attachButton.Click += async (_, _) => await AttachFilesAsync();
        contacts.Click += async (_, _) => await PickContactsAsync();
        // the toolbar builds a fresh menu on every click, so it always lists current templates;
        // the Edit menu's templatesMenu is rebuilt only after the template editor closes.
        templates.Click += (_, _) => new ContextMenu { ItemsSource = BuildTemplateMenuItems() }.Open(templates);

        var saveItem = new MenuItem { Header = "Save as draft", InputGesture = new KeyGesture(Key.S, KeyModifiers.Control) };
        var attachItem = new MenuItem { Header = "Attach file…" };
        var closeItem = new MenuItem { Header = "Close" };
        attachItem.Click += async (_, _) => await AttachFilesAsync();
        saveItem.Click += (_, _) => SaveDraft(false);
        closeItem.Click += (_, _) => Close();
        var messageMenu = new MenuItem { Header = "Message", ItemsSource = new object[]
        {
            saveItem,
            attachItem,
            new Separator(),
            closeItem,
        } };
        var sendItem = new MenuItem { Header = "Send", InputGesture = new KeyGesture(Key.T, KeyModifiers.Control) };
        sendItem.Click += async (_, _) => await SendAsync();
        var contactsItem = new MenuItem { Header = "Choose recipients…" };
        contactsItem.Click += async (_, _) => await PickContactsAsync();
        templatesMenu.ItemsSource = BuildTemplateMenuItems();
        var editMenu = new MenuItem { Header = "Edit", ItemsSource = new object[]
        {
            sendItem,
            new Separator(),
            contactsItem,
            templatesMenu,
        } };

        var toolbar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(0, 1),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 1),
                Children = { sendButton, attachButton, contacts, templates } },
        };
        var fields = ControlFactory.CreateFormGrid(new (string, Control)[]
        {
            ("From", fromBox), ("To", toBox), ("Cc", ccBox), ("Bcc", bccBox), ("Subject", subjectBox),
        });
        fields.Margin = new Thickness(8, 6);
        // attachments: a strip above the footer with an entry per
        // attached file and its click to remove it again.
        var attachmentsStrip = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            Child = attachmentsPanel,
        };
        // the identity line in a footer under the body: sender account,
        // SMTP host and the archive Bcc.
        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
            BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(0, 1, 0, 0),
            Child = statusText,
        };

        // the top controls dock in the order menu, toolbar, fields; the footer is added before the
        // attachment strip so it sits lowest, and the body, added last, fills the remaining space.
        var dock = new DockPanel();
        // the menu at the very top, above everything else.
        foreach (var top in new Control[] { new Menu { ItemsSource = new object[] { messageMenu, editMenu } }, toolbar, fields })
        {
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
        }
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(attachmentsStrip, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(attachmentsStrip);
        dock.Children.Add(new Border { BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(0, 1, 0, 0), Child = bodyBox });
        Content = dock;

        RefreshAttachments();
        UpdateIdentityLine();
        fromBox.SelectionChanged += (_, _) => UpdateIdentityLine();
        // the snapshot is taken after all fields are filled, so a window closed without edits does
        // not prompt.
        savedState = CaptureState();
        // Ctrl Enter and Ctrl T send, Ctrl S saves the draft.
        AddHandler(InputElement.KeyDownEvent, async (_, k) =>
        {
            // the modifiers must be exactly Control, so Ctrl Shift S or Ctrl Alt Enter is ignored.
            if (k.KeyModifiers != KeyModifiers.Control)
            {
                return;
            }
            if (k.Key is Key.Enter or Key.T)
            {
                k.Handled = true;
                // Handled is set before the await so no control handles the same key afterwards.
                await SendAsync();
            }
            else if (k.Key == Key.S)
            {
                k.Handled = true;
                SaveDraft(false);
            }
        }, RoutingStrategies.Tunnel);

        // autosave: every half minute, if anything changed since the last save.
        autoSaveTimer.Tick += (_, _) =>
        {
            // the timer skips while a send runs or after it finished, and it only writes when the
            // snapshot differs from the last saved one.
            if (!sending && !sent && CaptureState() != savedState)
            {
                SaveDraft(true);
            }
        };
        autoSaveTimer.Start();

        Opened += (_, _) =>
        {
            // an empty To field suggests a new message, so focus goes there; otherwise the caret
            // goes to the start of the body.
            if (string.IsNullOrEmpty(toBox.Text))
            {
                toBox.FocusInput();
            }
            else
            {
                bodyBox.Focus();
                bodyBox.CaretIndex = 0;
            }
        };
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // stopping the timer here keeps autosave from running against a closed window.
            autoSaveTimer.Stop();
            this.original?.Dispose();
        };
    }

    /// <summary>
    /// the buttons are not focusable, so clicking one leaves keyboard focus in the field being
    /// edited.
    /// </summary>
    static Button CreateToolButton(string caption, string hint, string toolTip) => new()
    {
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 2),
        MinWidth = 50, Focusable = false,
        Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = caption, FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Segoe UI") },
                new TextBlock { Text = hint, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
            }
        },
        [ToolTip.TipProperty] = toolTip,
    };

    /// <summary>
    /// adds contacts as additional recipients to <c>To:</c>.
    /// </summary>
    async Task PickContactsAsync()
    {
        var picked = await new ContactsWindow(viewModel.Store, "Compose: choose recipients").ShowDialog<
            List<Contact>?>(this);
        // a cancelled or empty pick returns null or an empty list and leaves To unchanged.
        if (picked is { Count: > 0 })
        {
            // the existing To text is kept only when it is not empty, which avoids a leading
            // comma; "a@x" plus contact Bob (bob@y) gives "a@x, Bob <bob@y>".
            toBox.Text = string.Join(", ", new[] { toBox.Text }.Where(text => text.Length > 0)
                .Concat(picked.Select(contact => new MimeKit.MailboxAddress(contact.Name, contact.Email).ToString())));
        }
    }

    /// <summary>
    /// a separator is added only when at least one template exists, so with none the list holds
    /// just the two commands.
    /// </summary>
    List<object> BuildTemplateMenuItems()
    {
        var items = new List<object>();
        foreach (var template in viewModel.Store.GetTemplates())
        {
            var item = new MenuItem { Header = template.Name.Replace("&", "_") };
            item.Click += (_, _) => InsertTemplate(template);
            items.Add(item);
        }
        if (items.Count > 0)
        {
            items.Add(new Separator());
        }
        var saveAsTemplate = new MenuItem { Header = "Save as template…" };
        saveAsTemplate.Click += OnSaveAsTemplateClicked;
        var manageTemplates = new MenuItem { Header = "Manage templates…" };
        manageTemplates.Click += OnManageTemplatesClicked;
        items.Add(saveAsTemplate);
        items.Add(manageTemplates);
        return items;
    }

    /// <summary>
    /// opens the template editor, then rebuilds the template menu.
    /// </summary>
    async Task EditTemplateAsync(Template? template)
    {
        await new TemplatesWindow(viewModel.Store, template).ShowDialog(this);
        // the Edit menu's template list is replaced here so that added, changed or deleted
        // templates show up.
        templatesMenu.ItemsSource = BuildTemplateMenuItems();
    }

    void InsertTemplate(Template template)
    {
        // a subject already typed is never overwritten; an empty template subject leaves the field
        // alone.
        if (string.IsNullOrWhiteSpace(subjectBox.Text) && template.Subject.Length > 0)
        {
            subjectBox.Text = template.Subject;
        }
        // inserts at the caret.
        string text = bodyBox.Text ?? "";
        // the caret is clamped into the text, so an out-of-range index cannot make Insert throw.
        int caret = Math.Clamp(bodyBox.CaretIndex, 0, text.Length);
        string body = template.Body.Replace("\n", "\r\n");
        bodyBox.Text = text.Insert(caret, body);
        // the caret ends after the inserted text: caret 5 and a 10-character body give 15.
        bodyBox.CaretIndex = caret + body.Length;
        bodyBox.Focus();
    }

    /// <summary>
    /// the values are joined with the unit separator \x1F, so a field's text cannot run into the
    /// next one; attachments count only by number, and a missing account adds an empty part.
    /// </summary>
    string CaptureState() => string.Join("\x1F", (fromBox.SelectedItem as Account)?.Id, toBox.Text, ccBox.Text, bccBox.Text,
        subjectBox.Text, bodyBox.Text, draft.AttachmentPaths.Count, draft.ForwardedAttachments.Count);

    void ApplyFields(Account from)
    {
        // null texts are stored as empty strings, so the draft never holds null fields.
        draft.From = from;
        draft.To = toBox.Text ?? ""; draft.Cc = ccBox.Text ?? ""; draft.Bcc = bccBox.Text ?? "";
        draft.Subject = subjectBox.Text ?? ""; draft.Body = bodyBox.Text ?? "";
    }

    /// <summary>
    /// saves the fields to store.db as a draft; <paramref name="auto"/> marks
    /// the half-minute autosave in the status line.
    /// </summary>
    bool SaveDraft(bool auto)
    {
        // false means nothing was stored; OnClosing then keeps the window open.
        if (sending || sent || fromBox.SelectedItem is not Account from)
        {
            return false;
        }
        ApplyFields(from);
        try
        {
            // the built message is disposed once parsed; only the parsed form goes to the store.
            using var message = Compose.BuildDraft(draft);
            var parsed = MessageParser.Parse(message);
            DraftId = viewModel.Store.SaveDraft(from.Id, parsed, draftMessageId);
            // the new Message-Id is kept so the next save and the final delete pass the row's
            // current id.
            draftMessageId = parsed.Header.MessageId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            statusText.Text = "Saving failed: " + ex.Message;
            return false;
        }
        // the snapshot moves only after a successful save, so a failed save still counts as
        // unsaved.
        savedState = CaptureState();
        statusText.Text = $"Saved {DateTime.Now:HH:mm}" + (auto ? " (autosave)" : "");
        RefreshFolder(FolderKind.Drafts);
        return true;
    }

    /// <summary>
    /// sends the message: asks first when ConfirmSend is on, sends through
    /// <see cref="MailSync.SendAsync"/>, then drops the draft and closes the window.
    /// </summary>
    async Task SendAsync()
    {
        // this guard stops a second send from repeated Ctrl Enter while the first is still
        // running.
        if (sending || sent || fromBox.SelectedItem is not Account from)
        {
            return;
        }
        ApplyFields(from);
        MimeMessage message;
        try
        {
            message = Compose.Build(draft);
        }
        catch (FormatException ex)
        {
            statusText.Text = ex.Message;
            return;
        }
        using (message)
        {
            if (viewModel.ConfirmSend && !await Dialogs.ConfirmSend(this, message.From.ToString(), from.SmtpHost,
                    message.To.ToString(), message.Cc.ToString(), message.Bcc.ToString(), message.Subject ?? "",
                    string.Join(", ", message.Attachments.Select(a => new ViewModels.AttachmentItem(a).Name))))
            {
                // declining the confirmation returns before sending is set, so the window stays
                // fully editable.
                return;
            }
            // sending is set before the await, so autosave, Ctrl S and closing are all blocked
            // during the network send.
            sending = true;
            statusText.Text = "Sending…";
            try
            {
                await viewModel.Sync.SendAsync(from, message);
            }
            catch (Exception ex)
            {
                statusText.Text = "Sending failed: " + MailSync.Explain(ex);
                return;
            }
            finally
            {
                sending = false;
            }
        }
        // sent is set before Close so OnClosing lets the window go without a prompt.
        sent = true;
        viewModel.Store.DeleteDraft(draftMessageId);
        // when Drafts is the folder on view, that list is refreshed so the removed draft
        // disappears; otherwise Sent is refreshed.
        RefreshFolder(viewModel.CurrentFolder?.Kind == FolderKind.Drafts ? FolderKind.Drafts : FolderKind.Sent);
        Close();
    }

    void RefreshFolder(FolderKind kind)
    {
        // the message list reloads only when the folder on view has the given kind, while the
        // counts are refreshed every time.
        viewModel.ReloadMessages(null, viewModel.CurrentFolder?.Kind == kind);
        viewModel.RefreshCounts();
    }

    void UpdateIdentityLine()
    {
        if (fromBox.SelectedItem is Account account)
        {
            // for DisplayName "Ann" and Email "ann@x" this reads "From: Ann <ann@x>  |  SMTP: "
            // plus the host; save and send messages later replace it.
            statusText.Text = "From: " + (string.IsNullOrEmpty(account.DisplayName) ? account.Email : account.DisplayName + " <" + account.Email + ">") + "  |  SMTP: " + account.SmtpHost
                + (string.IsNullOrEmpty(account.BccAddress) ? "" : "  |  archive copy to: " + account.BccAddress);
        }
    }

    void RefreshAttachments()
    {
        attachmentsPanel.Children.Clear();
        // each button's remove callback captures its own path or entity and changes the draft's
        // list when clicked.
        foreach (var path in draft.AttachmentPaths.ToList())
        {
            attachmentsPanel.Children.Add(CreateAttachmentButton(Path.GetFileName(path), () => draft.AttachmentPaths.Remove(path)));
        }
        foreach (var entity in draft.ForwardedAttachments.ToList())
        {
            attachmentsPanel.Children.Add(CreateAttachmentButton(new ViewModels.AttachmentItem(entity).Name, () => draft.ForwardedAttachments.Remove(entity)));
        }
        // the strip is hidden when nothing is attached.
        attachmentsPanel.IsVisible = attachmentsPanel.Children.Count > 0;
    }

    Button CreateAttachmentButton(string name, Action remove)
    {
        var button = new Button
        {
            Content = "📎 " + name + " ✕",
            Margin = new Thickness(2),
            Padding = new Thickness(6, 2),
            [ToolTip.TipProperty] = "Remove attachment",
        };
        button.Click += (_, _) =>
        {
            // the entry is removed from the draft first, then the strip is redrawn from the lists.
            remove();
            RefreshAttachments();
        };
        return button;
    }

    async Task AttachFilesAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach",
            AllowMultiple = true,
        });
        // Picked files without a local path are dropped.
        AttachFiles(files.Select(file => file.TryGetLocalPath()).OfType<string>());
    }

    /// <summary>
    /// adds files by path; paths already attached are not added twice.
    /// </summary>
    internal void AttachFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // a path already in the list is skipped, so picking the same file twice attaches it
            // once.
            if (!draft.AttachmentPaths.Contains(path))
            {
                draft.AttachmentPaths.Add(path);
            }
        }
        // the strip is redrawn once after all paths are added.
        RefreshAttachments();
    }

    /// <summary>
    /// the handler is async void, so every cancel has to be set before the first await; a close
    /// that is allowed later goes through a second Close call.
    /// </summary>
    async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (sending)
        {
            e.Cancel = true;
            return;
        }
        // there is no prompt after a send, after an answered prompt, or when nothing changed since
        // the last save.
        if (sent || closeConfirmed || CaptureState() == savedState)
        {
            return;
        }
        e.Cancel = true;
        var choice = await Dialogs.Choose(this, "Compose", "Save the message as a draft?",
            "Save draft", "Discard");
        // null means the dialog was dismissed without a choice, and the window stays open.
        if (choice is null)
        {
            return;
        }
        if (choice.Value)
        {
            // a failed save leaves the window open so the edits are not lost.
            if (!SaveDraft(false))
            {
                return;
            }
        }
        else if (DraftId != 0 && !editingDraft)
        {
            // a new message that the autosave already stored: discarding it
            // removes that draft row again.
            viewModel.Store.DeleteDraft(draftMessageId);
            // resetting DraftId makes a later discard skip this delete.
            DraftId = 0;
            RefreshFolder(FolderKind.Drafts);
        }
        // the flag lets the Close call below pass straight through the check above.
        closeConfirmed = true;
        Close();
    }

    /// <summary>
    /// the template editor opens prefilled with the current subject and body.
    /// </summary>
    async void OnSaveAsTemplateClicked(object? sender, RoutedEventArgs e) =>
        await EditTemplateAsync(new Template { Subject = subjectBox.Text ?? "", Body = bodyBox.Text ?? "" });

    /// <summary>
    /// a null template opens the editor without a preselected template.
    /// </summary>
    async void OnManageTemplatesClicked(object? sender, RoutedEventArgs e) => await EditTemplateAsync(null);
}
