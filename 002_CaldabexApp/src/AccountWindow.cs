/*
 * Shows a non-resizable Avalonia dialog that creates or edits one mail account. The constructor
 * copies the account's fields into text boxes and an AccountEditorView that holds the server
 * settings, then wires up the buttons. ReadForm copies the boxes back into the account and
 * validates them, and both Test and Save call it. Save persists the account through MailStore and
 * closes with true, while Cancel closes with false. Detect, Test and Google sign-in run
 * asynchronously, disable Detect, Test and Save through SetBusy while they run, and report
 * progress in the status line.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AccountForms;
using Caldabex.Core;
using System.Net.Sockets;

namespace Caldabex.App;

public sealed class AccountWindow : Window
{
    private readonly MailStore _store;
    /// <summary>
    /// Form values are written into this object itself, so an existing account passed in changes as
    /// ReadForm, Detect or sign-in run, not only on Save.
    /// </summary>
    private readonly Account _acc;

    private readonly TextBox _name = new() { Watermark = "Your name" };
    private readonly TextBox _email = new() { Watermark = "you@example.com" };
    private readonly TextBox _inPass = new() { PasswordChar = '●' };
    private readonly TextBox _displayName = new() { Watermark = "Name shown to people you email (optional)" };
    private readonly TextBox _bcc = new() { Watermark = "Always BCC this address on outgoing mail (optional)" };
    private readonly TextBox _signature = new() { AcceptsReturn = true, Height = 70, FontFamily = App.MonoFont };
    private readonly AccountEditorView _settings = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _detect = ControlFactory.CreateButton("Detect settings", false, false);
    private readonly Button _test = ControlFactory.CreateButton("Test", false, false);
    private readonly Button _save = ControlFactory.CreateButton("Save", true, false);
    private readonly Button _reauth = new() { Content = "Sign in with Google" };

    public AccountWindow(MailStore store, Account? account)
    {
        _store = store;
        _acc = account ?? new Account();

        Title = account is null ? "Caldabex - New account" : $"{account} - Caldabex";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ReadForm stores the e-mail as Name when the name box is blank, so that case shows an
        // empty box again and survives a round trip unchanged.
        _name.Text = _acc.Name == _acc.Email ? "" : _acc.Name;
        _email.Text = _acc.Email;
        _inPass.Text = _acc.InPassword;
        _displayName.Text = _acc.DisplayName;
        _bcc.Text = _acc.BccAddress;
        _signature.Text = _acc.Signature;
        // A new account leaves the server editor empty, which lets Google sign-in fill in Gmail
        // defaults later.
        if (account is not null)
            _settings.LoadAccount(_acc);

        var cancel = ControlFactory.CreateButton("Cancel", false, true);

        var buttons = new DockPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
        };
        // The right-docked stack is added first so the last child, the Detect/Test stack, fills
        // the remaining space on the left.
        var right = ControlFactory.CreateStack(new Control[] { _save, cancel });
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Add(right);
        buttons.Children.Add(ControlFactory.CreateStack(new Control[] { _detect, _test }));

        var form = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                ControlFactory.CreateFormGrid(new (string, Control)[]
                {
                    ("Address", _email),
                    ("Password", _inPass),
                    ("", _reauth),
                    ("Name", _displayName),
                    ("Your name", _name),
                }),
                _settings.BuildLayout(true),
                ControlFactory.CreateHeading("WHEN SENDING OUTGOING MAIL..."),
                ControlFactory.CreateFormGrid(new (string, Control)[]
                {
                    ("Always Bcc", _bcc),
                    ("Signature", _signature),
                }),
                _status,
                buttons,
            }
        };

        Content = new ScrollViewer { Content = form };

        // The button stays visible for an account already using OAuth even without a client, so it
        // can still be switched off.
        _reauth.IsVisible = GoogleOAuth.Client is not null || _acc.UseOAuth;
        ToolTip.SetTip(_reauth, "Forget Google's approval and sign in again.");

        if (_acc.UseOAuth) LockPasswordForOAuth();

        _reauth.Click += async (_, _) => await SignInWithGoogleAsync();
        _detect.Click += async (_, _) => await DetectAsync();
        _test.Click += async (_, _) => await TestAsync();
        _save.Click += Save;
        cancel.Click += (_, _) => Close(false);
    }

    private void Say(string text, bool bad = false)
    {
        _status.Text = text;
        _status.Foreground = bad ? Brushes.Firebrick : Brushes.DarkGreen;
    }

    /// <summary>Pull the form into the account; false if something's wrong.</summary>
    private bool ReadForm()
    {
        // Fields are assigned before validation finishes, so a failure partway through leaves the
        // earlier fields already updated on the account.
        _acc.Email = (_email.Text ?? "").Trim();
        if (!_acc.Email.Contains('@'))
        { Say("That doesn't look like an e-mail address", bad: true); return false; }

        _acc.InPassword = _inPass.Text ?? "";
        _acc.DisplayName = (_displayName.Text ?? "").Trim();
        _acc.Name = string.IsNullOrWhiteSpace(_name.Text) ? _acc.Email : _name.Text.Trim();
        _acc.BccAddress = (_bcc.Text ?? "").Trim();
        _acc.Signature = _signature.Text ?? "";

        // Returns an error message for bad server settings, or null once it has applied them to
        // the account.
        var bad = _settings.ValidateAndApply(_acc);
        if (bad is not null) { Say(bad, bad: true); return false; }

        // The parsed addresses are discarded; the call only rejects a malformed Bcc box, and its
        // FormatException text becomes the status message.
        try { Compose.ParseAddresses(_acc.BccAddress, "the Bcc box"); }
        catch (FormatException ex) { Say(ex.Message, bad: true); return false; }

        return true;
    }

    private void LockPasswordForOAuth()
    {
        _inPass.IsEnabled = false;
        _reauth.Content = "Google sign-in";
    }

    /// <summary>Pop the browser open, let the person say yes, and fill the form from there</summary>
    private async Task SignInWithGoogleAsync()
    {
        // When OAuth is already on, a click signs out instead: the token in the password box is
        // cleared and the box is unlocked.
        if (_acc.UseOAuth)
        {
            _acc.UseOAuth = false;
            _inPass.Text = "";
            _inPass.IsEnabled = true;
            _reauth.Content = "Sign in with Google";
            Say("No longer signed in to Google");
            return;
        }

        var email = (_email.Text ?? "").Trim();
        SetBusy(true);
        Say("Waiting for Google to say yes in your browser...");
        try
        {
            // The returned token goes into the password box, so ReadForm later saves it as
            // InPassword like an ordinary password.
            var token = await GoogleOAuth.SignInAsync(email, ControlFactory.OpenInBrowser);
            _acc.UseOAuth = true;
            _inPass.Text = token;
            LockPasswordForOAuth();
            // Gmail servers are filled in only when both host boxes are blank. If either incoming
            // or SMTP host was typed, the editor is left alone.
            if (string.IsNullOrWhiteSpace(_settings.InHostBox.Text) && string.IsNullOrWhiteSpace(_settings.SmtpHostBox.Text))
            {
                _settings.LoadAccount(new Account
                {
                    Protocol = IncomingProtocol.Imap,
                    InHost = "imap.gmail.com", InPort = 993, InSecurity = SecureMode.SslOnConnect, InUser = email,
                    SmtpHost = "smtp.gmail.com", SmtpPort = 465, SmtpSecurity = SecureMode.SslOnConnect,
                });
            }
            Say("Signed in to Google - every choice it asked about is saved (see log.txt)");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or SocketException or OperationCanceledException)
        {
            // An InvalidOperationException carries a message worth showing, while network, I/O and
            // cancellation failures get a generic one. Any other exception type is not caught
            // here.
            Say(ex is InvalidOperationException ? ex.Message : "No word from Google", bad: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The chained assignment sets all three buttons to the same value; Cancel and the Google
    /// button stay enabled.
    /// </summary>
    private void SetBusy(bool busy) => _detect.IsEnabled = _test.IsEnabled = _save.IsEnabled = !busy;

    private async Task DetectAsync()
    {
        _acc.Email = (_email.Text ?? "").Trim();
        SetBusy(true);
        Say("Looking up the settings...");
        try
        {
            // Lookup works on a fresh draft holding only the address, so found settings reach the
            // account only through the editor and a later ReadForm.
            var draft = new Account { Email = _acc.Email };
            // Runs the lookup off the UI thread. Source is shown either way, as the description of
            // the found server or as the failure text.
            var result = await Task.Run(() => AutoConfig.ConfigureAsync(draft, true));
            if (result.Found)
            {
                _settings.LoadAccount(draft);
                Say("The address's host usually runs a server:\n" + result.Source + "\nThis fills in the form - Test it before saving.");
            }
            else
            {
                Say(result.Source, bad: true);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task TestAsync()
    {
        // Reads and validates the form first so the connection test uses what is on screen, not
        // the last saved values.
        if (!ReadForm()) return;
        SetBusy(true);
        Say("Making sure it works...");
        try
        {
            await Task.Run(() => MailSync.TestAsync(_acc));
            Say("Works - go ahead and save");
        }
        catch (InvalidOperationException ex)
        {
            Say(ex.Message, bad: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Save(object? s, RoutedEventArgs e)
    {
        // Saving does not require a successful Test; only ReadForm's validation gates it.
        if (!ReadForm()) return;
        _store.SaveAccount(_acc);
        Close(true);
    }
}
