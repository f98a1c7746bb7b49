using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MimeKit;
using Caldabex.Core;

namespace Caldabex.App;

/// A token-style recipient field: each committed address becomes a small chip with an ×,
/// and contact autocomplete appears while typing.
///
/// Commit rules:
/// - Separating character (comma/semicolon/newline/…) → commit the text before it as chips.
/// - Blur → commit whatever is typed.
/// - Return → accept the highlighted suggestion, or commit the typed text as a chip.
/// - Tab → accept the highlighted suggestion.
/// Text that <see cref="Compose.ParseAddresses"/> rejects stays as editable text.
public sealed class RecipientBox : Border
{
    private static readonly IBrush ChipBackground = new SolidColorBrush(Color.FromRgb(225, 234, 251));
    private static readonly IBrush ChipBorder = new SolidColorBrush(Color.FromRgb(169, 189, 230));

    private readonly MailStore _store;
    private readonly WrapPanel _chips;
    private readonly TextBox _input;
    private readonly ListBox _suggestions;
    private readonly Popup _popup;
    private readonly List<MailboxAddress> _recipients = new();
    private bool _suppressTextChanged;

    /// Fires when the recipients or the typed text change.
    public event Action? Changed;

    public RecipientBox(MailStore store)
    {
        _store = store;
        _input = new TextBox
        {
            MinWidth = 120,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center
        };
        _suggestions = new ListBox
        {
            MaxHeight = 240,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Contact>(BuildSuggestionItem)
        };
        _popup = new Popup
        {
            PlacementTarget = _input,
            Placement = PlacementMode.Bottom,
            Child = new Border { Background = Brushes.White, BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(1), Child = _suggestions }
        };
        _chips = new WrapPanel { Children = { _input, _popup } };
        BorderBrush = Brushes.DarkGray;
        BorderThickness = new Thickness(1);
        Background = Brushes.White;
        Child = _chips;

        _input.TextChanged += OnTextChanged;
        _input.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        _input.LostFocus += OnInputLostFocus;
        _suggestions.AddHandler(PointerPressedEvent, OnSuggestionPressed, RoutingStrategies.Tunnel);
        PointerPressed += OnContainerPointerPressed;
    }

    public void FocusInput() => _input.Focus();

    private static string Display(MailboxAddress box)
        => string.IsNullOrWhiteSpace(box.Name) ? box.Address : box.ToString();

    /// The committed recipients plus any uncommitted text, as one comma-separated string.
    public string Text
    {
        get
        {
            // Uncommitted text is included trimmed, so a draft keeps what is still being typed.
            var parts = _recipients.Select(Display).ToList();
            if (!string.IsNullOrWhiteSpace(_input.Text))
                parts.Add(_input.Text.Trim());
            return string.Join(", ", parts);
        }
        set
        {
            // Suppress so clearing and refilling the input does not run separator splitting or
            // suggestions midway.
            _suppressTextChanged = true;
            _recipients.Clear();
            _input.Text = "";
            // Parse everything at once; only a rejected string is left as raw text.
            if (!string.IsNullOrWhiteSpace(value) && !TryCommitText(value))
                _input.Text = value.Trim(); // unparseable string stays as editable text
            _suppressTextChanged = false;
            Rebuild();
        }
    }

    /// Parses a typed/pasted string and commits each address as a chip. False leaves the box untouched.
    private bool TryCommitText(string text)
    {
        MimeKit.InternetAddressList addresses;
        try
        {
            addresses = Compose.ParseAddresses(text, "");
        }
        catch (FormatException)
        {
            return false;
        }
        // Group members are included through Mailboxes, and each one is committed separately.
        foreach (var address in addresses.Mailboxes)
            Commit(address);
        return true;
    }

    private void Commit(MailboxAddress address)
    {
        // Don't duplicate the same address (case-insensitive), just ignore it.
        if (_recipients.Any(box => box.Address.Equals(address.Address, StringComparison.OrdinalIgnoreCase)))
            return;
        // A bare pasted address adopts the name from a matching saved contact.
        if (string.IsNullOrWhiteSpace(address.Name))
        {
            var contact = _store.FindContact(address.Address);
            if (!string.IsNullOrEmpty(contact?.Name))
                address = new MailboxAddress(contact.Name, address.Address);
        }

        _recipients.Add(address);
    }

    /// Commits whatever is typed, used by blur, Return and chip editing.
    private void CommitInput()
    {
        if (string.IsNullOrWhiteSpace(_input.Text))
            return;
        // A failed parse leaves the text for the user to correct rather than discarding it.
        if (!TryCommitText(_input.Text))
            return; // unparseable: leave the typed text in place
        _input.Text = "";
        Rebuild();
    }

    /// Shows committed recipients as deletable chips ahead of the text input.
    private void Rebuild()
    {
        // Walk backwards so RemoveAt does not shift children still to be visited; the input and
        // popup stay.
        for (var i = _chips.Children.Count - 1; i >= 0; i--)
        {
            var child = _chips.Children[i];
            if (!ReferenceEquals(child, _input) && !ReferenceEquals(child, _popup))
                _chips.Children.RemoveAt(i);
        }

        // Inserting at index i puts chips, in recipient order, ahead of the input that survived
        // the sweep.
        for (var i = 0; i < _recipients.Count; i++)
            _chips.Children.Insert(i, BuildChip(_recipients[i]));

        // The Text setter suppresses Changed only while it clears and reloads, so this call still
        // raises it once afterwards.
        if (!_suppressTextChanged)
            Changed?.Invoke();
    }

    private Control BuildChip(MailboxAddress address)
    {
        var remove = new Button
        {
            Content = "×", // ×
            Padding = new Thickness(5, 0),
            Margin = new Thickness(4, 0, 0, 0),
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 12,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Arrow)
        };
        var chip = new Border
        {
            Background = ChipBackground,
            BorderBrush = ChipBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 1, 2, 1),
            Margin = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Arrow),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(address.Name) ? address.Address : address.Name,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    remove
                }
            }
        };
        ToolTip.SetTip(chip, (string.IsNullOrWhiteSpace(address.Name) ? address.Address : $"{address.Name} <{address.Address}>") + " · click to edit");
        remove.Click += (_, _) =>
        {
            _recipients.Remove(address);
            Rebuild();
            _input.Focus();
        };
        chip.DoubleTapped += (_, e) =>
        {
            e.Handled = true;
            // Flushing first keeps the reopened chip's text from being mixed with text that was
            // already typed.
            CommitInput();        // a half-typed address alongside the edit flushed to a chip
            if (!string.IsNullOrWhiteSpace(_input.Text)) return;   // unparseable typed text stays; the chip is not opened over it
            _recipients.Remove(address);
            // The full form keeps the name, so committing it again gives the same recipient.
            _input.Text = Display(address);
            Rebuild();
            _popup.IsOpen = false;
            _input.Focus();
            _input.SelectAll();
        };
        return chip;
    }

    private static Control BuildSuggestionItem(Contact? contact, INameScope scope)
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        item.Children.Add(new TextBlock
        {
            Text = contact?.Label,
            FontWeight = FontWeight.SemiBold
        });
        item.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(contact?.Name) ? "" : contact.Email,
            Foreground = Brushes.DimGray
        });
        return item;
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged)
            return;

        // Separating character typed or pasted mid-line (commas, semicolons, 、，；):
        // commit everything before the last one as chips and keep the rest in the input.
        var text = _input.Text ?? "";
        var separator = text.LastIndexOfAny(Separators);
        // If the part before the separator fails to parse, nothing is committed and the text stays
        // as typed.
        if (separator >= 0 && TryCommitText(text[..separator]))
        {
            // Setting Text re-enters this handler, but the remainder holds no separator unless it
            // fails to parse the same way.
            _input.Text = text[(separator + 1)..].TrimStart();
            Rebuild();
            _input.Focus();
            return;
        }

        Changed?.Invoke();
        UpdateSuggestions();
    }

    private void UpdateSuggestions()
    {
        var query = (_input.Text ?? "").Trim();
        // Up to 12 are fetched so that, after dropping ones already added, up to 8 are still
        // shown.
        var matches = query.Length == 0
            ? new List<Contact>()
            : _store.SearchContacts(query, 12)
                .Where(NotOnList)
                .Take(8).ToList();
        // Closing when unfocused stops a late text change from opening the list over another
        // field.
        if (matches.Count == 0 || !_input.IsFocused)
        {
            _popup.IsOpen = false;
            return;
        }

        _suggestions.ItemsSource = matches;
        // Keep a suggestion highlighted at all times while the list is open, so the common
        // "type a partial address, press Return" gesture accepts the best match rather than
        // committing the raw text. Up/Down move the highlight;
        // Tab/Return take whatever is selected when the list is open.
        _suggestions.SelectedIndex = 0;
        _popup.IsOpen = true;
    }

    private void PickSuggestion(Contact contact)
    {
        Commit(new MailboxAddress(contact.Name, contact.Email));
        _popup.IsOpen = false;
        // Clearing the input must not run OnTextChanged, which would reopen suggestions for an
        // empty query.
        _suppressTextChanged = true;
        _input.Text = "";
        _suppressTextChanged = false;
        Rebuild();
        // Posted so focus is taken after the click or key that picked the suggestion has finished.
        Dispatcher.UIThread.Post(FocusInputSoon);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl, Alt and similar shortcuts pass through untouched; Shift still counts so Shift+Tab
        // is handled like Tab.
        if (e.KeyModifiers != KeyModifiers.None && e.KeyModifiers != KeyModifiers.Shift)
            return;
        var suggesting = _popup.IsOpen && _suggestions.ItemCount > 0;
        switch (e.Key)
        {
            case Key.Down when suggesting:
                // Clamped to the last item; Up below stops at 0, so the highlight never leaves the
                // list.
                _suggestions.SelectedIndex = Math.Min(_suggestions.SelectedIndex + 1, _suggestions.ItemCount - 1);
                e.Handled = true;
                break;
            case Key.Up when suggesting:
                _suggestions.SelectedIndex = Math.Max(_suggestions.SelectedIndex - 1, 0);
                e.Handled = true;
                break;
            // Tab is left to normal focus movement unless a suggestion is taken.
            case Key.Enter or Key.Tab:
                // Return/Tab accepts whatever is highlighted (suggestions follow what's typed), else Return commits the text.
                if (suggesting && _suggestions.SelectedItem is Contact suggestion)
                {
                    PickSuggestion(suggestion);
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(_input.Text))
                {
                    CommitInput();
                    e.Handled = true;
                }
                break;
            case Key.Escape when suggesting:
                _popup.IsOpen = false;
                e.Handled = true;
                break;
            // Only an empty input, so Backspace still deletes characters while typing.
            case Key.Back when string.IsNullOrEmpty(_input.Text) && _recipients.Count > 0:
                _recipients.RemoveAt(_recipients.Count - 1); // Backspace at an empty input removes the last chip
                Rebuild();
                _input.Focus();
                e.Handled = true;
                break;
        }
    }

    private void OnContainerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicking the empty area around chips/input focuses the input; clicks already
        // handled by a child are left alone.
        if (!e.Handled)
            _input.Focus();
    }

    private void OnInputLostFocus(object? sender, RoutedEventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            // Refocusing the input or pointing at a suggestion keeps the typed text.
            if (_input.IsFocused || _suggestions.IsPointerOver)
                return;
            _popup.IsOpen = false;
            CommitInput();
        });

    private static readonly char[] Separators = [',', ';', '、', '，', '；', '\n'];

    private void OnSuggestionPressed(object? sender, PointerPressedEventArgs e)
    {
        // Pressing inside an item's text still finds the contact through the inherited
        // DataContext.
        if (e.Source is not Avalonia.StyledElement { DataContext: Contact contact })
            return;
        e.Handled = true;
        PickSuggestion(contact);
    }

    private bool NotOnList(Contact contact)
        => !_recipients.Any(box => box.Address.Equals(contact.Email, StringComparison.OrdinalIgnoreCase));

    private void FocusInputSoon() => _input.Focus();
}
