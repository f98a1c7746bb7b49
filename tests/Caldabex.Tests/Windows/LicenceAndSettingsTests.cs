/*
 * Drives the headless main window through its menus, mouse, keyboard and owned dialogs, then
 * checks the results in the store, the view model and files in the data folder. Each test builds a
 * WindowTestKit, opens the window and acts on it. Some tests then use Restarted to release
 * everything and build a new store, view model and window over the same folder; this shows that
 * settings, a staged restore and keymap.json edits carry over. Picker replaces the window's
 * storage provider through reflection, so backup and restore pick a fixed path with no system
 * dialog. The licence test points the static Licensing.BaseUrl at the StandIns fixture's licence
 * port and puts the old value back afterwards.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Caldabex.App;
using Caldabex.App.ViewModels;
using Caldabex.Core;
using Caldabex.Tests.Mail;
using Xunit;
using S = Resources.StringTable;

namespace Caldabex.Tests.Windows;

/// <summary>Licence window, backup/restore, view settings kept across restarts, keyboard shortcuts.</summary>
public class LicenceAndSettingsTests(StandIns stubs) : IClassFixture<StandIns>
{
    /// <summary>
    /// Every wait in this class goes through the kit's Until, with the second argument fixed at 10.
    /// </summary>
    static void Until(Func<bool> done) => WindowTestKit.Until(done, 10);

    /// <summary>
    /// Returns the first logical descendant of type T that passes match, or the first of that type
    /// when match is null. First throws if there is none, so a missing control fails the test at
    /// once.
    /// </summary>
    static T Logical<T>(ILogical root, Func<T, bool>? match = null) where T : class
        => root.GetLogicalDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    /// <summary>
    /// Raises the click event directly on the button whose string content equals the text, with no
    /// pointer input, so the button needs no layout or on-screen position.
    /// </summary>
    static void Click(ILogical root, string content)
        => Logical<Button>(root, b => (b.Content as string) == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Flattens a menu tree depth first, with each item placed before its own children, so a header
    /// is found at any nesting level.
    /// </summary>
    static IEnumerable<MenuItem> All(ItemsControl parent)
        => parent.Items.OfType<MenuItem>().SelectMany(m => All(m).Prepend(m));

    /// <summary>
    /// Clicks an entry by raising its click event without opening the parent menus. Check items are
    /// handled by Tick instead, which uses real mouse input.
    /// </summary>
    static void Menu(MainWindow w, string header)
    {
        // The first match in the walk wins, so if two entries share a header, the one met first is
        // clicked.
        All(w.FindControl<Menu>(S.GetString287())!).First(m => (string?)m.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        WindowTestKit.Pump();
    }

    /// <summary>Opens the menus on the way and clicks the entry with the mouse, as a user ticks a check item.</summary>
    static void Tick(MainWindow w, string header)
    {
        var item = All(w.FindControl<Menu>(S.GetString287())!).First(m => (string?)m.Header == header);
        // Logical ancestors come innermost first, so Reverse opens the top-level menu before its
        // submenus. The pump after each open lets the next level be created before it is opened.
        foreach (var parent in item.GetLogicalAncestors().OfType<MenuItem>().Reverse()) { parent.Open(); WindowTestKit.Pump(); }
        // The click point is ten pixels in from the item's left edge at half its height, converted
        // to window coordinates. TranslatePoint gives null when the item is outside the window's
        // visual tree, and Value then throws.
        var at = item.TranslatePoint(new Point(10, item.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        // Pumps after mouse up so the toggled setting reaches the view model before the caller
        // asserts.
        WindowTestKit.Pump();
    }

    /// <summary>
    /// Dialogs open asynchronously after the command, so this waits for an owned window of type T
    /// and then returns the last such window in the owned list.
    /// </summary>
    static Window Owned<T>(MainWindow w) where T : Window
    {
        Until(() => w.OwnedWindows.OfType<T>().Any());
        return w.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>The program started again over the same data folder: a staged restore applied, new store, view model and window.</summary>
    sealed class Restarted : IDisposable
    {
        public MailStore Store { get; }
        public MainViewModel ViewModel { get; }
        public MainWindow Window { get; }

        /// <summary>
        /// Mirrors a shutdown followed by a start. The window, view model and store are released
        /// before ApplyPendingRestore runs, so no store is open over the data folder at that point.
        /// KeyMap.Load reads keymap.json from disk again, so edits to the file take effect.
        /// </summary>
        public Restarted(WindowTestKit kit)
        {
            kit.Window!.Close();
            kit.ViewModel!.Dispose();
            kit.Store.Dispose();
            MailStore.ApplyPendingRestore(kit.DataDir);
            Store = new MailStore(kit.DataDir);
            ViewModel = new MainViewModel(Store);
            Window = new MainWindow(ViewModel, KeyMap.Load(kit.DataDir));
            Window.Show();
            WindowTestKit.Pump();
        }

        /// <summary>
        /// Releases the window, view model and store in the same order the constructor releases the
        /// kit's objects.
        /// </summary>
        public void Dispose() { Window.Close(); ViewModel.Dispose(); Store.Dispose(); }
    }

    /// <summary>Stands in for the system's file picker: every pick answers with <see cref="Path"/>.</summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// Set this before the command runs. It must be an absolute path, because get_Path builds a
        /// Uri from it and the Uri constructor throws on a relative string.
        /// </summary>
        public string Path = "";

        /// <summary>
        /// One proxy class answers for both the storage provider and the files it returns, told
        /// apart only by the name of the called member. Any member not listed throws
        /// NotSupportedException, so an unhandled call from the window shows up as a test failure.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(File()),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([File()]),
            "get_Path" => new Uri(Path),
            "get_Name" => System.IO.Path.GetFileName(Path),
            _ => throw new NotSupportedException(m.Name),
        };

        /// <summary>
        /// DispatchProxy.Create builds a fresh Picker behind the proxy, so the path is copied onto
        /// it for the file's get_Path and get_Name.
        /// </summary>
        IStorageFile File()
        {
            var f = Create<IStorageFile, Picker>();
            ((Picker)(object)f).Path = Path;
            return f;
        }

        public static Picker Install(TopLevel window)
        {
            var p = Create<IStorageProvider, Picker>();
            // Writes the proxy into TopLevel's private _storageProvider field by reflection. If no
            // such field exists, GetField returns null and the call throws here.
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, p);
            return (Picker)(object)p;
        }
    }

    [AvaloniaFact]
    public void Licence_window_shows_the_trial_and_a_refused_key_leaves_it_running()
    {
        using var kit = new WindowTestKit();
        string saved = Licensing.BaseUrl;
        try
        {
            // BaseUrl is static and shared by every test in the process, so the old value is
            // captured first and restored in finally.
            Licensing.BaseUrl = $"http://127.0.0.1:{stubs.Licence}";
            var window = kit.Open();
            // The title must end with the trial wording built around the number 30. The same
            // suffix is checked again after the key is refused.
            string suffix = S.GetString502() + 30 + S.GetString503();
            Assert.EndsWith(suffix, window.Title);

            Menu(window, S.GetString384());
            var lic = Owned<LicenseWindow>(window);
            string summary = S.GetString508() + 30 + S.GetString509() + 30 + S.GetString510();
            Assert.Contains(lic.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == summary);
            // The key is typed with a leading and trailing space.
            Logical<TextBox>(lic).Text = " ABCD-1234 ";
            Click(lic, S.GetString135());
            // The refusal appears as a text block holding the unknown-key message; once it shows,
            // the stub licence server has answered.
            Until(() => lic.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == Naming.ErrUnknownKey()));

            // After the refusal nothing has changed: the summary still shows, the licence is
            // inactive, no key is stored in settings and the title keeps its suffix.
            Assert.Contains(lic.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == summary);
            Assert.False(kit.ViewModel!.License.IsLicensed);
            Assert.Null(kit.Store.GetSetting(SettingsKeys.LicenseKey));
            Assert.EndsWith(suffix, window.Title);
            Click(lic, S.GetString116());
            WindowTestKit.Pump();
        }
        finally { Licensing.BaseUrl = saved; }
    }

    [AvaloniaFact]
    public void An_expired_trial_shows_its_notice_on_open_and_offers_the_licence_window()
    {
        using var kit = new WindowTestKit();
        // The trial start is 31 days back, written as Unix seconds in text. It goes into both the
        // setting and trial.marker before the window opens, so the window reads an expired trial
        // at start.
        string start = DateTimeOffset.Now.AddDays(-31).ToUnixTimeSeconds().ToString();
        kit.Store.SetSetting(SettingsKeys.TrialStartedAt, start);
        File.WriteAllText(Path.Combine(kit.DataDir, "trial.marker"), start);
        var window = kit.Open();

        Assert.EndsWith(S.GetString501(), window.Title);
        // The first owned window is the notice. One of its buttons opens the licence window, which
        // shows its own text block checked below.
        var notice = Owned<Window>(window);
        Assert.Contains(notice.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == S.GetString694());
        Click(notice, S.GetString695());
        var lic = Owned<LicenseWindow>(window);
        Assert.Contains(lic.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == S.GetString507());
        Click(lic, S.GetString116());
        WindowTestKit.Pump();
    }

    [AvaloniaFact]
    public void Backup_writes_a_restorable_file_and_a_scheduled_restore_is_applied_on_the_next_start()
    {
        using var kit = new WindowTestKit();
        // "Kept" is stored before the backup and "Later" after it, so after the restore the inbox
        // holds only "Kept".
        kit.AddMail("Kept");
        var window = kit.Open();
        var picker = Picker.Install(window);
        picker.Path = Path.Combine(kit.DataDir, "backup.db");

        Menu(window, S.GetString337());
        // Once the backup has been written, the status line reads the saved text followed by the
        // picked path.
        Until(() => kit.ViewModel!.Status == S.BackupSaved() + picker.Path);
        Assert.True(MailStore.IsBackupFile(picker.Path));
        kit.AddMail("Later");

        // A file that is no backup is refused with its message and nothing is scheduled.
        string bogus = picker.Path = Path.Combine(kit.DataDir, "notes.txt");
        File.WriteAllText(bogus, "not a database");
        Menu(window, S.GetString338());
        var refusal = Owned<Window>(window);
        Assert.Contains(refusal.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == S.RestoreInvalid());
        refusal.Close();
        // The refused file leaves no caldabex.restore.db in the data folder.
        Assert.False(File.Exists(Path.Combine(kit.DataDir, "caldabex.restore.db")));

        picker.Path = Path.Combine(kit.DataDir, "backup.db");
        Menu(window, S.GetString338());
        var done = Owned<Window>(window);
        Assert.Contains(done.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == S.RestoreScheduled());
        done.Close();

        // Restarting applies the scheduled restore, and the single account's inbox then holds only
        // the message that was backed up.
        using var again = new Restarted(kit);
        var inbox = again.Store.GetFolderByKind(again.Store.GetAccounts().Single().Id, FolderKind.Inbox)!;
        Assert.Equal(["Kept"], again.Store.GetHeaders(inbox.Id).Select(h => h.Subject));
    }

    [AvaloniaFact]
    public void Font_bars_html_and_confirm_send_settings_are_kept_across_a_restart_and_focus_mode_folds_the_panes()
    {
        using var kit = new WindowTestKit();
        var window = kit.Open();

        Menu(window, S.GetString371());
        var dialog = Owned<Window>(window);
        var fonts = Logical<ComboBox>(dialog);
        // Chooses the combo box's last font and a size of 18. After OK, the size already shows on
        // the reader text block in the same window.
        fonts.SelectedItem = fonts.Items.OfType<string>().Last();
        Logical<NumericUpDown>(dialog).Value = 18;
        Click(dialog, S.OK());
        WindowTestKit.Pump();
        Assert.Equal(18, window.FindControl<SelectableTextBlock>(S.GetString306())!.FontSize);

        // One tick on each of the four check items turns all four off, so each was on before the
        // test.
        foreach (var toggle in new[] { S.GetString363(), S.GetString364(), S.GetString377(), S.GetString380() })
            Tick(window, toggle);
        var vm = kit.ViewModel!;
        Assert.Equal((false, false, false, false), (vm.ShowToolbar, vm.ShowStatusBar, vm.ConfirmSend, vm.ShowHtml));

        var panes = window.FindControl<Grid>(S.GetString293())!;
        // The menu entry folds the first pane column to width 0, and Escape sets it back to 239.
        Menu(window, S.GetString374());
        Assert.Equal(0, panes.ColumnDefinitions[0].Width.Value);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal(239, panes.ColumnDefinitions[0].Width.Value);

        using var again = new Restarted(kit);
        var v = again.ViewModel;
        // ViewFont is cast to object so the last tuple element has the same type as SelectedItem;
        // 18d matches the double font size.
        Assert.Equal((false, false, false, false, 18d, fonts.SelectedItem), (v.ShowToolbar, v.ShowStatusBar, v.ConfirmSend, v.ShowHtml, v.ViewFontSize, (object)v.ViewFont));
        Assert.Equal(18, again.Window.FindControl<SelectableTextBlock>(S.GetString306())!.FontSize);
        // In the restarted window, the first Border whose child is a three-column Grid is not
        // visible.
        Assert.False(Logical<Border>(again.Window, b => b.Child is Grid { ColumnDefinitions.Count: 3 }).IsVisible);
    }

    /// <summary>
    /// Sends an unmodified key with its text, then pumps so the bound command runs before the next
    /// check.
    /// </summary>
    static void Press(MainWindow w, Key key, PhysicalKey physical, string? text)
    {
        w.KeyPress(key, RawInputModifiers.None, physical, text);
        WindowTestKit.Pump();
    }

    [AvaloniaFact]
    public void The_first_start_writes_keymap_json_and_a_key_rebound_there_takes_effect_after_a_restart()
    {
        using var kit = new WindowTestKit();
        long id = kit.AddMail("Star me", read: true);
        kit.Open();
        string file = Path.Combine(kit.DataDir, "keymap.json");
        // The first open writes keymap.json as a map from action name to an array of key strings,
        // with every default action in default order.
        var written = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file))!;
        Assert.Equal(KeyMap.Defaults.Select(d => d.Action), written.Keys);
        Assert.Equal(["s"], written["toggleStar"]);
        var keys = KeyMap.Load(kit.DataDir);
        // Ctrl+P and Ctrl+Shift+P resolve to different actions, so the modifier set is part of the
        // match.
        Assert.Equal("quickOpen", keys.Find(new KeyEventArgs { Key = Key.P, KeyModifiers = KeyModifiers.Control }));
        Assert.Equal("commands", keys.Find(new KeyEventArgs { Key = Key.P, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift }));

        // Rebinding toggleStar from s to g only takes effect once Restarted reloads the file: s
        // then leaves the flag off and g sets it.
        written["toggleStar"] = ["g"];
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(written));
        using var again = new Restarted(kit);
        again.ViewModel.SelectedMessage = again.ViewModel.Messages.Single();
        Press(again.Window, Key.S, PhysicalKey.S, "s");
        Assert.False(again.Store.GetHeader(id)!.IsFlagged);
        Press(again.Window, Key.G, PhysicalKey.G, "g");
        Assert.True(again.Store.GetHeader(id)!.IsFlagged);
    }

    [AvaloniaFact]
    public void Bound_keys_run_their_commands()
    {
        // The keymap file binds only five actions, yet s and c still run commands below, so
        // actions missing from the file keep their default keys.
        using var kit = new WindowTestKit(a => a.SmtpHost = "127.0.0.1");
        long a = kit.AddMail("A", read: true), b = kit.AddMail("B");
        var junk = kit.Store.EnsureFolder(kit.Account.Id, "Junk", null, FolderKind.Junk);
        File.WriteAllText(Path.Combine(kit.DataDir, "keymap.json"),
            "{\"markUnread\": [\"u\"], \"headers\": [\"h\"], \"focusMode\": [\"z\"], \"junk\": [\"x\"], \"delete\": [\"d\"]}");
        var window = kit.Open();
        var vm = kit.ViewModel!;
        // Message a starts read, so the unread change from u is visible; s flags it first.
        vm.SelectedMessage = vm.Messages.Single(r => r.Header.Id == a);
        WindowTestKit.Pump();

        Press(window, Key.S, PhysicalKey.S, "s");
        Press(window, Key.U, PhysicalKey.U, "u");
        var stored = kit.Store.GetHeader(a)!;
        Assert.True(stored.IsFlagged && !stored.IsRead);

        Press(window, Key.H, PhysicalKey.H, "h");
        // The headers window opened by h is found by its title among the owned windows.
        Assert.Contains(window.OwnedWindows, w => w.Title == Strings.Tr("HeadersTitle"));
        var panes = window.FindControl<Grid>(S.GetString293())!;
        Press(window, Key.Z, PhysicalKey.Z, "z");
        Assert.Equal(0, panes.ColumnDefinitions[0].Width.Value);
        Press(window, Key.Escape, PhysicalKey.Escape, null);
        Assert.Equal(239, panes.ColumnDefinitions[0].Width.Value);

        // Closes the compose window straight after c opens it, so it does not stay among the owned
        // windows.
        Press(window, Key.C, PhysicalKey.C, "c");
        Owned<ComposeWindow>(window).Close();

        // x moves a into the Junk folder created above; then b is selected and d moves it to
        // Trash.
        Press(window, Key.X, PhysicalKey.X, "x");
        Assert.Equal(junk.Id, kit.Store.GetHeader(a)!.FolderId);
        vm.SelectedMessage = vm.Messages.Single(r => r.Header.Id == b);
        Press(window, Key.D, PhysicalKey.D, "d");
        Assert.Equal(kit.Folder(FolderKind.Trash).Id, kit.Store.GetHeader(b)!.FolderId);
    }
}
