/*
 * Runs a four-step wizard dialog that sets up a mail account, optionally imports existing mail
 * into it, and then records sent-mail copy and server retention settings. Next hands off to
 * AdvanceAsync according to the current step. Step 0 only moves on; step 1 validates, detects and
 * tests the account and stores it; step 2 runs a Google mailbox or mbox import on a background
 * task; step 3 applies the final settings, stores the account again and closes. Each step's page
 * is built the first time it is shown and then reused, so typed values survive moving back and
 * forth. The dialog result tells the caller whether the account was stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AccountForms;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Caldabex.Core;
using Resources;

namespace Caldabex.App;

public sealed class MigrationWindow : Window
{
	private readonly MailStore store;
	/// <summary>
	/// Default for a new account is POP3 on port 995. The constructor replaces it when an existing
	/// account is passed in.
	/// </summary>
	private Account account = new() { Protocol = IncomingProtocol.Pop3, InPort = 995 };
	/// <summary>
	/// Current page, 0 to 3. It is set by the constructor and by ShowStep, and AdvanceAsync chooses
	/// its action from it.
	/// </summary>
	private int step;
	/// <summary>
	/// Non-null only while ImportAsync runs. The Cancel button and window closing use it to stop
	/// the import instead of closing.
	/// </summary>
	private CancellationTokenSource? cancelSource;
	/// <summary>
	/// True once the account is in the store. Cancel passes it to Close as the dialog result.
	/// </summary>
	private bool saved;
	// The step content and the wizard navigation
	private readonly ContentControl stepHost = new();
	private readonly TextBlock title = new() { Foreground = Brushes.White, FontWeight = FontWeight.Bold, Margin = new Thickness(18, 8) };
	private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 6, 18, 0), MinHeight = 36 };
	/// <summary>
	/// Page cache indexed by step, filled lazily with ??= in ShowStep.
	/// </summary>
	private readonly Control[] pages = new Control[4];
	private readonly TextBlock confirmation = Text(StringTable.GetEmpty());
	private readonly TextBlock afterNote = Text(StringTable.GetEmpty());
	private readonly Button back = ControlFactory.CreateButton(StringTable.GetString421(), false, false);
	private readonly Button next = ControlFactory.CreateButton(StringTable.GetString422(), true, false);
	private readonly Button cancel = ControlFactory.CreateButton(StringTable.GetString423(), false, true);
	// The account step: the address, its password and the server settings
	private readonly TextBox email = new() { Watermark = StringTable.GetString424() };
	private readonly TextBox password = new() { PasswordChar = '●', Watermark = StringTable.GetString425() };
	private readonly TextBox displayName = new() { Watermark = StringTable.GetDisplayNameHint() };
	private readonly AccountEditorView setup = new();
	private readonly Button detect = ControlFactory.CreateButton(StringTable.GetDetectLabel(), false, false);
	// The import step: from a Google mailbox, from an mbox file, or nothing
	private readonly RadioButton gmailImport = new() { Content = StringTable.GetString426(), IsChecked = true, GroupName = StringTable.GetString427() };
	private readonly RadioButton mboxImport = new() { Content = StringTable.GetString428(), GroupName = StringTable.GetString427() };
	private readonly RadioButton skipImport = new() { Content = StringTable.GetString429(), GroupName = StringTable.GetString427() };
	private readonly TextBox gmailUser = new() { Watermark = StringTable.GetString430() };
	private readonly TextBox gmailPassword = new() { PasswordChar = '●', Watermark = StringTable.GetString431() };
	private readonly CheckBox keepFolders = new() { Content = StringTable.GetString432() };
	private readonly TextBlock mboxFileName = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray };
	/// <summary>
	/// Local path chosen in the file picker. It stays null until a local file is picked, and
	/// ImportAsync refuses an mbox import without it.
	/// </summary>
	private string? mboxPath;
	/// <summary>
	/// Token from Google sign-in. When set, it is sent instead of the typed password and lifts the
	/// password requirement.
	/// </summary>
	private string? oauthToken;
	/// <summary>
	/// Set after an import finishes, even one that found nothing, so the next Next press moves to
	/// step 3 instead of importing again.
	/// </summary>
	private bool imported;
	// The last step: a copy of sent mail and how long the server keeps messages
	private readonly CheckBox bcc = new() { Content = StringTable.GetString433() };
	private readonly TextBox bccAddress = new() { Watermark = StringTable.GetString434() };
	/// <summary>
	/// Filled once on the first visit to step 3. It is shown only for POP3 accounts that leave mail
	/// on the server.
	/// </summary>
	private readonly StackPanel retentionPanel = new();

	public MigrationWindow(MailStore store, Account? existing = null)
	{
		this.store = store;
		Title = StringTable.GetString435();
		Width = 600;
		Height = 640;
		CanResize = false;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		if (existing != null)
		{
			// An existing account skips straight to the import step
			account = existing;
			saved = true;
			step = 2;
			// Preloads the retention box, because step 3 reads ServerKeepDays back from it on
			// finish.
			ControlFactory.SetRetentionDays(setup.KeepDaysBox, existing.ServerKeepDays);
		}

		StackPanel navigation = ControlFactory.CreateStack(new Control[] { back, next, cancel });
		navigation.HorizontalAlignment = HorizontalAlignment.Right;
		navigation.Margin = new Thickness(18, 10);
		Border banner = new() { Background = new SolidColorBrush(Color.FromRgb(43, 87, 154)) };
		banner.Child = title;
		DockPanel shell = new();
		DockPanel.SetDock(banner, Dock.Top);
		DockPanel.SetDock(navigation, Dock.Bottom);
		shell.Children.Add(banner);
		shell.Children.Add(navigation);
		DockPanel.SetDock(status, Dock.Bottom);
		shell.Children.Add(status);
		// Added last, so the DockPanel gives it the remaining space. The status line, docked after
		// the navigation, sits just above the buttons. Disabling horizontal scrolling makes the
		// wrapped text wrap to the window width.
		shell.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Content = new Border { Padding = new Thickness(18, 12), Child = stepHost } });
		Content = shell;
		// For an existing account step 2 is the floor, so the account step cannot be reopened.
		back.Click += (_, _) => { if (step > (existing != null ? 2 : 0)) ShowStep(step - 1); };
		next.Click += async (_, _) => await AdvanceAsync();
		// Cancel closes the window - unless an import is running, where it stops that instead
		cancel.Click += (_, _) =>
		{
			if (cancelSource != null) cancelSource.Cancel();
			else Close(saved);
		};
		// Closing the window by any means also cancels a running import.
		Closing += (_, _) => cancelSource?.Cancel();
		detect.Click += async (_, _) => await DetectAsync();
		gmailImport.IsCheckedChanged += (_, _) => UpdateGmailFields();
		mboxImport.IsCheckedChanged += (_, _) => UpdateGmailFields();
		bcc.IsCheckedChanged += (_, _) => bccAddress.IsEnabled = bcc.IsChecked == true;
		ShowStep(step);
	}

	/// <summary>
	/// Wrapped paragraph with a bottom margin, used for all body text on the pages.
	/// </summary>
	private static TextBlock Text(string text)
	{
		return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), LineHeight = 20 };
	}

	/// <summary>
	/// Light framed panel that groups the controls belonging to one choice.
	/// </summary>
	private static Border Board(Control content)
	{
		return new Border { Background = new SolidColorBrush(Color.FromRgb(244, 246, 250)), BorderBrush = Brushes.LightSteelBlue, BorderThickness = new Thickness(1),
			Padding = new Thickness(10, 8), Margin = new Thickness(0, 4, 0, 8), Child = content };
	}

	private void SetStatus(string text, bool error = false)
	{
		status.Text = text;
		// Errors show in firebrick and progress or success in dark green.
		status.Foreground = error ? Brushes.Firebrick : Brushes.DarkGreen;
	}

	private void ShowStep(int newStep)
	{
		step = newStep;
		SetStatus(StringTable.GetEmpty());
		// Back is enabled on steps 1 and 3, and on step 2 only while the account is not yet
		// stored. The step 0 case below disables it again.
		back.IsEnabled = newStep == 1 || newStep == 3 || newStep == 2 && !saved;
		next.Content = StringTable.GetString422();
		cancel.Content = StringTable.GetString423();
		switch (newStep)
		{
			case 0:
				title.Text = StringTable.GetString436();
				back.IsEnabled = false;
				next.Content = StringTable.GetString437();
				cancel.Content = StringTable.GetString438();
				// The page is built on the first visit only. Later visits reuse the same controls,
				// keeping what was typed.
				stepHost.Content = pages[0] ??= new StackPanel
				{
					Children =
					{
						Text(StringTable.GetString439()),
						Board(new StackPanel
						{
							Children =
							{
								Text(StringTable.GetString440()),
								Text(StringTable.GetString441()),
								Text(StringTable.GetString442())
							}
						}),
						Text(StringTable.GetString443()),
						ControlFactory.CreateHeading(StringTable.GetString444()),
						Text(StringTable.GetString445()),
						Text(StringTable.GetString446()),
						ControlFactory.CreateCaption(StringTable.GetString447())
					}
				};
				break;
			case 1:
				title.Text = StringTable.GetString448();
				stepHost.Content = pages[1] ??= new StackPanel
				{
					Children =
					{
						Text(StringTable.GetString449()),
						ControlFactory.CreateFormGrid(new (string, Control)[]
						{
							(StringTable.GetEmailLabel(), email),
							(StringTable.GetPasswordLabel(), password),
							(StringTable.GetDisplayNameLabel(), displayName)
						}),
						new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { detect } },
						setup.BuildLayout(false),
						Board(new StackPanel
						{
							Children =
							{
								new TextBlock { Text = StringTable.GetString450(), FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 4) },
								ControlFactory.CreateCaption(StringTable.GetString451())
							}
						})
					}
				};
				// Step 1 gets its own Next label, because pressing it validates, tests and stores
				// the account.
				next.Content = StringTable.GetString452();
				break;
			case 2:
				title.Text = StringTable.GetString453();
				// Rebuilt on every visit, because the address may have changed on step 1 even
				// though the page itself is cached.
				confirmation.Text = $"{StringTable.GetString454()}{account.Email}{StringTable.GetString455()}{account.Email}{StringTable.GetString456()}";
				stepHost.Content = pages[2] ??= new StackPanel
				{
					Children =
					{
						confirmation,
						gmailImport,
						Board(new StackPanel
						{
							Children =
							{
								ControlFactory.CreateFormGrid(new (string, Control)[]
								{
									(StringTable.GetString457(), gmailUser),
									(StringTable.GetString458(), gmailPassword)
								}),
								ControlFactory.CreateCaption(StringTable.GetString459()),
								new StackPanel
								{
									Orientation = Orientation.Horizontal,
									Margin = new Thickness(0, 6, 0, 4),
									Children = { LinkButton(StringTable.GetString460(), StringTable.GetString461()), SignInButton() }
								},
								keepFolders
							}
						}),
						mboxImport,
						Board(new StackPanel
						{
							Children =
							{
								ControlFactory.CreateStack(new Control[] { BrowseButton(), mboxFileName }),
								ControlFactory.CreateCaption(StringTable.GetString462())
							}
						}),
						skipImport
					}
				};
				// Placeholder text is used only while no file has been chosen.
				if (string.IsNullOrEmpty(mboxFileName.Text)) mboxFileName.Text = StringTable.GetString463();
				// Before an import, Next carries the import label. Afterwards it shows the plain
				// label, since ImportAsync then just moves on.
				next.Content = imported ? StringTable.GetString422() : StringTable.GetString464();
				UpdateGmailFields();
				break;
			case 3:
				title.Text = StringTable.GetString465();
				// The box is prefilled only when empty: first from the stored BCC address,
				// otherwise from the Google user name. The check box is reset from the account on
				// every visit.
				if (string.IsNullOrEmpty(bccAddress.Text)) bccAddress.Text = string.IsNullOrEmpty(account.BccAddress) ? gmailUser.Text : account.BccAddress;
				bcc.IsChecked = !string.IsNullOrEmpty(account.BccAddress);
				bccAddress.IsEnabled = bcc.IsChecked == true;
				retentionPanel.IsVisible = account.Protocol == IncomingProtocol.Pop3 && account.LeaveOnServer;
				// KeepDaysBox is the editor's single control, so it is placed into this panel only
				// once.
				if (retentionPanel.Children.Count == 0)
				{
					retentionPanel.Children.Add(ControlFactory.CreateHeading(StringTable.GetString466()));
					retentionPanel.Children.Add(Text(StringTable.GetString467()));
					retentionPanel.Children.Add(setup.KeepDaysBox);
					retentionPanel.Children.Add(ControlFactory.CreateCaption(StringTable.GetString468()));
				}

				afterNote.Text = string.Concat(StringTable.GetString469(), account.Email, StringTable.GetString470());
				stepHost.Content = pages[3] ??= new StackPanel
				{
					Children =
					{
						Text(StringTable.GetString471()),
						ControlFactory.CreateHeading(StringTable.GetString472()),
						bcc,
						bccAddress,
						ControlFactory.CreateCaption(StringTable.GetString473()),
						ControlFactory.CreateHeading(StringTable.GetString474()),
						Text(StringTable.GetString475()),
						ControlFactory.CreateCaption(StringTable.GetString476()),
						retentionPanel,
						ControlFactory.CreateHeading(StringTable.GetString477()),
						afterNote
					}
				};
				next.Content = StringTable.GetString478();
				cancel.Content = StringTable.GetString116();
				break;
		}
	}

	// A button that opens a page in the browser
	private Button LinkButton(string text, string url)
	{
		Button button = ControlFactory.CreateButton(text, false, false);
		button.Click += (_, _) =>
		{
			try
			{
				// Shell execution hands the URL to the system's default handler. If that fails,
				// the URL is shown in the status line so it can be opened by hand.
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			}
			catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
			{
				SetStatus(string.Concat(StringTable.GetString703(), url), true);
			}
		};
		return button;
	}

	private Button BrowseButton()
	{
		Button button = ControlFactory.CreateButton(StringTable.GetString479(), false, false);
		button.Click += OnBrowseClicked;
		return button;
	}

	private void UpdateGmailFields()
	{
		// The Google user, password and folder option are editable only while the Google import is
		// selected.
		bool enabled = gmailImport.IsChecked == true;
		keepFolders.IsEnabled = enabled;
		gmailPassword.IsEnabled = enabled;
		gmailUser.IsEnabled = enabled;
	}

	private void SetWorking(bool working)
	{
		detect.IsEnabled = next.IsEnabled = !working;
		// Back comes back only on steps 1 and 3, matching the navigation rules in ShowStep.
		back.IsEnabled = !working && (step == 1 || step == 3);
	}

	private async Task DetectAsync()
	{
		string email = (this.email.Text ?? StringTable.GetEmpty()).Trim();
		SetWorking(true);
		SetStatus(StringTable.GetString569());
		try
		{
			// Detection fills a throwaway Account that holds only the address. The editor is
			// loaded from it only when something was found, so a failed detection leaves typed
			// settings as they are.
			Account access = new() { Email = email };
			// Runs on the thread pool so the window stays responsive during lookups.
			AutoConfig.Result result = await Task.Run(() => AutoConfig.ConfigureAsync(access, true, default));
			if (result.Found)
			{
				setup.LoadAccount(access);
				SetStatus(string.Concat(StringTable.GetString570(), result.Source, StringTable.GetString706()));
			}
			else
				SetStatus(result.Source, true);
		}
		finally
		{
			SetWorking(false);
		}
	}

	private async Task AdvanceAsync()
	{
		switch (step)
		{
			case 0:
				ShowStep(1);
				break;
			case 1:
				await ValidateAccountAsync();
				break;
			case 2:
				await ImportAsync();
				break;
			case 3:
				// An unchecked box stores an empty BCC address.
				account.BccAddress = bcc.IsChecked == true ? (bccAddress.Text ?? StringTable.GetEmpty()).Trim() : StringTable.GetEmpty();
				account.ServerKeepDays = ControlFactory.GetRetentionDays(setup.KeepDaysBox);
				try
				{
					// The parse result is discarded; it serves only as validation. On a
					// FormatException its message is shown and the window stays open without
					// saving.
					Compose.ParseAddresses(account.BccAddress, StringTable.GetString53());
				}
				catch (FormatException ex)
				{
					SetStatus(ex.Message, true);
					return;
				}

				// Second save, after the one on step 1, persists the BCC and retention values.
				store.SaveAccount(account);
				Close(true);
				break;
		}
	}

	private async Task ValidateAccountAsync()
	{
		account.Email = (email.Text ?? StringTable.GetEmpty()).Trim();
		// The only shape check on the address is that it contains an '@'.
		if (!account.Email.Contains('@'))
		{
			SetStatus(StringTable.GetString52(), true);
			return;
		}

		// Addresses ending in the suffix from the string table are refused at this step with their
		// own message.
		if (account.Email.EndsWith(StringTable.GetString682(), StringComparison.OrdinalIgnoreCase))
		{
			SetStatus(StringTable.GetString718(), true);
			return;
		}

		account.InPassword = password.Text ?? StringTable.GetEmpty();
		account.DisplayName = (displayName.Text ?? StringTable.GetEmpty()).Trim();
		account.Name = account.Email;
		// Without any server filled in, the settings are detected first
		if (string.IsNullOrWhiteSpace(setup.InHostBox.Text) && string.IsNullOrWhiteSpace(setup.SmtpHostBox.Text))
		{
			await DetectAsync();
			if (string.IsNullOrWhiteSpace(setup.InHostBox.Text))
				return;
		}

		// ValidateAndApply copies the editor settings into the account. It returns null on success
		// or an error text otherwise.
		string? check = setup.ValidateAndApply(account);
		if (check != null)
		{
			SetStatus(check, true);
			return;
		}

		if (!account.CanSend)
		{
			SetStatus(StringTable.GetString719(), true);
			return;
		}

		SetWorking(true);
		SetStatus(StringTable.GetString578());
		try
		{
			// The connection test runs off the UI thread. An InvalidOperationException shows its
			// message, re-enables the buttons and keeps the wizard on step 1.
			await Task.Run(TestConnectionAsync);
		}
		catch (InvalidOperationException ex)
		{
			SetStatus(ex.Message, true);
			SetWorking(false);
			return;
		}

		SetWorking(false);
		// The account is stored before step 2, whose mbox import looks up the Inbox by account.Id.
		// Setting saved also disables Back on step 2.
		store.SaveAccount(account);
		saved = true;
		ShowStep(2);
	}

	private Button SignInButton()
	{
		// Shown only when a Google OAuth client is configured.
		Button button = new() { Content = StringTable.GetString480(), Margin = new Thickness(8, 0, 0, 0), IsVisible = GoogleOAuth.Client != null };
		button.Click += OnSignInClicked;
		return button;
	}

	private async Task ImportAsync()
	{
		// A skip choice or an earlier import leads straight to step 3 without running anything.
		if (imported || skipImport.IsChecked == true)
		{
			ShowStep(3);
			return;
		}

		if (mboxImport.IsChecked == true && mboxPath == null)
		{
			SetStatus(StringTable.GetString707(), true);
			return;
		}

		if (gmailImport.IsChecked == true)
		{
			// Because && binds tighter than ||, this reads user blank OR (password blank AND no
			// token). With a user name, a blank password and no token it fails; after sign-in the
			// token lets it pass.
			if (string.IsNullOrWhiteSpace(gmailUser.Text) || string.IsNullOrWhiteSpace(gmailPassword.Text) && oauthToken == null)
			{
				// The hint differs depending on whether OAuth sign-in is available.
				SetStatus(GoogleOAuth.Client == null ? StringTable.GetString709() : StringTable.GetString708(), true);
				return;
			}
		}

		SetWorking(true);
		cancel.Content = StringTable.GetString710();
		// From here until the finally block, Cancel stops the import instead of closing.
		cancelSource = new CancellationTokenSource();
		CancellationToken token = cancelSource.Token;
		try
		{
			ImportResult result;
			if (gmailImport.IsChecked == true)
			{
				// Progress created on the UI thread posts its callbacks back there, so SetStatus
				// runs on the UI thread even though the import reports from the background.
				Progress<string> progress = new(message => SetStatus(message));
				// Control values are read into locals here so the background task does not touch
				// controls.
				string? user = gmailUser.Text;
				string? secret = oauthToken ?? gmailPassword.Text;
				bool keep = keepFolders.IsChecked == true;
				bool hasToken = oauthToken != null;
				// hasToken flags whether secret holds the sign-in token rather than the typed
				// password. The token is also passed to Task.Run, so a cancel before start skips
				// the work.
				result = await Task.Run(() => GmailImport.RunAsync(store, account, user, secret, keep, progress, token, hasToken), token);
			}
			else
			{
				Progress<int> progress = new(count => SetStatus($"{StringTable.GetString704()}{count}{StringTable.GetString705()}"));
				Folder folder = store.GetFolderByKind(account.Id, FolderKind.Inbox);
				string? file = mboxPath;
				result = await Task.Run(() => Mbox.Import(store, account, folder, file, progress, token, account.Email), token);
			}

			imported = true;
			string message;
			if (result.Imported != 0 || result.Duplicates != 0)
			{
				string done = $"{StringTable.GetString711()}{result.Imported}{StringTable.GetString705()}";
				string duplicates = result.Duplicates <= 0 ? StringTable.GetEmpty() : $"{StringTable.GetString712()}{result.Duplicates}{StringTable.GetString713()}";
				string failed = result.Failed <= 0 ? StringTable.GetEmpty() : $"{StringTable.GetString714()}{result.Failed}{StringTable.GetString713()}";
				message = string.Concat(done, duplicates, failed, StringTable.GetString715());
			}
			else
				message = string.Concat(account.Email, StringTable.GetString716());

			SetStatus(message);
			next.Content = StringTable.GetString422();
		}
		catch (OperationCanceledException)
		{
			// A cancelled import leaves imported false, so pressing Next again retries it.
			SetStatus(StringTable.GetString717(), true);
		}
		catch (Exception ex)
		{
			// Other failures are turned into a readable message by MailSync.Explain, and imported
			// stays false.
			SetStatus(MailSync.Explain(ex), true);
		}
		finally
		{
			cancelSource.Dispose();
			// Clearing the source makes Cancel close the window again.
			cancelSource = null;
			cancel.Content = StringTable.GetString423();
			SetWorking(false);
		}
	}

	private async void OnBrowseClicked(object? sender, RoutedEventArgs e)
	{
		IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = StringTable.GetString699(),
			FileTypeFilter = new[]
			{
				new FilePickerFileType(StringTable.GetString308())
				{
					Patterns = new[] { StringTable.GetString309(), StringTable.GetString310() }
				},
				FilePickerFileTypes.All
			}
		});
		// A dismissed picker gives an empty list, and a file with no local path gives null. Both
		// leave the earlier choice as it was.
		string? path = files.FirstOrDefault()?.TryGetLocalPath();
		if (path != null)
		{
			mboxPath = path;
			mboxFileName.Text = Path.GetFileName(path);
			// Picking a file also selects the mbox option.
			mboxImport.IsChecked = true;
		}
	}

	private Task TestConnectionAsync()
	{
		return MailSync.TestAsync(account);
	}

	private async void OnSignInClicked(object? sender, RoutedEventArgs e)
	{
		SetWorking(true);
		SetStatus(StringTable.GetString573());
		try
		{
			// A blank user box is sent as an empty string. The resulting token replaces the
			// password in ImportAsync.
			oauthToken = await GoogleOAuth.SignInAsync(gmailUser.Text ?? StringTable.GetEmpty(), ControlFactory.OpenInBrowser, default);
			// The password is cleared and locked, because the token now stands in for it.
			gmailPassword.Text = StringTable.GetEmpty();
			gmailPassword.IsEnabled = false;
			gmailPassword.Watermark = StringTable.GetString700();
			SetStatus(string.IsNullOrWhiteSpace(gmailUser.Text) ? StringTable.GetString702() : StringTable.GetString701());
		}
		catch (Exception ex) when (ex is InvalidOperationException || ex is HttpRequestException || ex is IOException || ex is SocketException || ex is OperationCanceledException)
		{
			// An InvalidOperationException shows its own message. Network, I/O and cancellation
			// failures get one general message.
			SetStatus(ex is InvalidOperationException ? ex.Message : StringTable.GetString577(), true);
		}
		finally
		{
			SetWorking(false);
		}
	}
}
