/*
 * Builds small dialogs out of plain Avalonia windows. Each modal helper makes its buttons with
 * Btn, puts a text block and a Buttons row in a StackPanel, and wraps that in a Shell window. Its
 * click handlers set a captured local and close the window, and the method returns that local once
 * ShowDialog on the owner finishes. Closing the window any other way, such as from the title bar,
 * leaves the starting value: false or null. ShowText instead opens a non-modal window and returns
 * at once. Visible labels come from Strings.Lookup keys.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Caldabex.App;

/// <summary>Small modal helpers built from plain Avalonia windows (no toolkit dependency).</summary>
public static class Dialogs
{
    /// <summary>
    /// The width is fixed and SizeToContent.Height sizes only the height, so long text wraps and
    /// makes the window taller instead of wider.
    /// </summary>
    private static Window Shell(string title, Control body, double width = 420)
    {
        return new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = body
        };
    }

    /// <summary>
    /// Buttons are added in argument order and the row is right-aligned, so the first argument sits
    /// leftmost; Buttons(ok, cancel) puts OK to the left of Cancel.
    /// </summary>
    private static StackPanel Buttons(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 14, 0, 0)
        };
        panel.Children.AddRange(buttons);
        return panel;
    }

    /// <summary>
    /// In Avalonia, IsDefault lets Enter click the button and IsCancel lets Escape click it, so
    /// these flags decide which handler runs for each key.
    /// </summary>
    private static Button Btn(string text, bool isDefault = false, bool isCancel = false) => new()
    {
        Content = text,
        MinWidth = 88,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        IsDefault = isDefault,
        IsCancel = isCancel
    };

    /// <summary>Single-button information dialog.</summary>
    public static async Task Info(Window owner, string title, string text)
    {
        // The single button is both default and cancel, so Enter and Escape both close the dialog.
        var ok = Btn(Strings.Lookup("Dialog.Ok"), isDefault: true, isCancel: true);
        var win = Shell(title, new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(ok)
            }
        });
        ok.Click += (_, _) => win.Close();
        await win.ShowDialog(owner);
    }

    /// <summary>OK/Cancel modal dialog; Cancel is the default button.</summary>
    public static async Task<bool> Confirm(Window owner, string title, string text, string okText = "OK")
    {
        var ok = Btn(okText);
        // Cancel takes both Enter and Escape, so the user can only confirm by clicking OK with the
        // mouse or by activating it with Space.
        var cancel = Btn(Strings.Lookup("Dialog.Cancel"), isDefault: true, isCancel: true);
        // This flag stays false unless the OK handler runs, because Escape, Enter and closing the
        // window all leave it unchanged.
        var confirmed = false;
        var win = Shell(title, new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(ok, cancel)
            }
        });
        ok.Click += (_, _) => { confirmed = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        await win.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>Notice with an action button; returns true only when the action is chosen.</summary>
    public static async Task<bool> Notice(Window owner, string title, string text, string actionText)
    {
        var action = Btn(actionText);
        // As in Confirm, the dismiss button owns Enter and Escape, so only the action button
        // returns true.
        var dismiss = Btn(Strings.Lookup("Dialog.Ok"), isDefault: true, isCancel: true);
        var confirmed = false;
        var win = Shell(title, new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(action, dismiss)
            }
        });
        action.Click += (_, _) => { confirmed = true; win.Close(); };
        dismiss.Click += (_, _) => win.Close();
        await win.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>Three-choice modal: true/false/cancel(null).</summary>
    public static async Task<bool?> Choose(Window owner, string title, string text, string yesText, string noText)
    {
        // Enter chooses yes, Escape goes to cancel, and no has no keyboard shortcut.
        var yes = Btn(yesText, isDefault: true);
        var no = Btn(noText);
        var cancel = Btn(Strings.Lookup("Dialog.Cancel"), isCancel: true);
        // The value stays null for cancel and for closing the window, which keeps both of those
        // apart from an explicit no.
        bool? result = null;
        var win = Shell(title, new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                Buttons(yes, no, cancel)
            }
        });
        yes.Click += (_, _) => { result = true; win.Close(); };
        no.Click += (_, _) => { result = false; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>Pre-send confirmation summarizing envelope fields and attachments.</summary>
    public static async Task<bool> ConfirmSend(Window owner, string from, string server, string to,
        string cc, string bcc, string subject, string attachments)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // Row adds a label and a value to the grid as one new row, reading the row index before
        // adding the row. If only From and To have text, From lands in row 0 and To in row 1, with
        // no gaps left for the skipped fields.
        void Row(string label, string value, bool strong = false, bool muted = false)
        {
            // An empty value adds no row at all, so blank Cc, Bcc, Server or Attachments fields
            // are left out of the summary.
            if (value.Length == 0)
            {
                return;
            }
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, Foreground = Brushes.DimGray, Margin = new Thickness(0, 3, 12, 3) };
            var v = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3),
                FontWeight = strong ? FontWeight.Bold : FontWeight.Normal,
                Foreground = muted ? Brushes.Firebrick : Brushes.Black };
            Grid.SetRow(l, r); Grid.SetRow(v, r); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
        }
        Row(Strings.Lookup("Dom.From:"), from, strong: true);
        Row(Strings.Lookup("Dom.Server:"), server);
        Row(Strings.Lookup("Dom.To:"), to, strong: true);
        Row(Strings.Lookup("Dom.Cc:"), cc);
        Row(Strings.Lookup("Dom.Bcc:"), bcc);
        // The subject row is never left out: an empty subject is replaced with the no-subject text
        // and shown in Firebrick through the muted flag.
        Row(Strings.Lookup("Dom.Subject:"), subject.Length == 0 ? Strings.Lookup("Dialog.NoSubject") : subject, muted: subject.Length == 0);
        Row(Strings.Lookup("Mail.Attachments"), attachments);

        // Send is the default button, so pressing Enter here sends. Escape clicks Cancel and
        // leaves confirmed false.
        var send = Btn(Strings.Lookup("Compose.Send"), isDefault: true);
        var cancel = Btn(Strings.Lookup("Dialog.Cancel"), isCancel: true);
        var confirmed = false;
        // This shell is 520 wide instead of the usual 420, leaving room for the two-column
        // envelope summary.
        var win = Shell(Strings.Lookup("Dialog.ConfirmSend.Title"), new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = Strings.Lookup("Dialog.ConfirmSend.Body"), Margin = new Thickness(0, 0, 0, 8) },
                grid,
                new TextBlock { Text = Strings.Lookup("Dialog.ConfirmSend.Notice"), Foreground = Brushes.DimGray,
                    FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap },
                Buttons(send, cancel)
            }
        }, 520);
        send.Click += (_, _) => { confirmed = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        await win.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>Simple modal text-entry prompt; returns null on cancel or blank input.</summary>
    public static async Task<string?> Prompt(Window owner, string title, string label, string initial = "")
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 6, 0, 0) };
        // OK takes Enter, but only Escape goes to Cancel, so the user can submit straight from the
        // text box.
        var ok = Btn(Strings.Lookup("Dialog.Ok"), isDefault: true);
        var cancel = Btn(Strings.Lookup("Dialog.Cancel"), isCancel: true);
        string? result = null;
        var win = Shell(title, new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = label },
                box,
                Buttons(ok, cancel)
            }
        });
        // The input is trimmed before it is stored, so input made only of spaces becomes an empty
        // string here.
        ok.Click += (_, _) => { result = box.Text?.Trim(); win.Close(); };
        cancel.Click += (_, _) => win.Close();
        // Focus and selection wait for Opened so the box is on screen first; selecting all means
        // typing replaces the initial text.
        win.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        await win.ShowDialog(owner);
        // A cancel or close leaves null and blank input leaves an empty string, and both come back
        // as null.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>Read-only scrollable text view.</summary>
    public static void ShowText(Window owner, string title, string text)
    {
        var win = new Window
        {
            Title = title,
            Width = 760,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                AcceptsReturn = true,
                BorderThickness = new Thickness(0),
                FontFamily = App.MonoFont,
                FontSize = 13
            }
        };
        // The window has no IsCancel button, so this handler is what lets Escape close it.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        // Show is non-modal and not awaited, so the method returns while the window stays open and
        // the owner stays usable.
        win.Show(owner);
    }
}
