/*
 * Starts the desktop app. It holds an exclusive lock file in the data directory so that only one
 * instance runs; if the lock is taken, it shows a small notice window and stops. With the lock
 * held, it applies any staged restore, loads the OAuth client and clears old HTML views. It then
 * opens the mail store and builds the main window around a view model. On exit it clears the views
 * and disposes the view model, store and lock, in that order.
 */
namespace Caldabex.App;

using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Caldabex.App.ViewModels;
using Caldabex.Core;

public class App : Application
{
    /// <summary>The Consolas monospace font family.</summary>
    public static readonly FontFamily MonoFont = new("Consolas");

    /// <summary>
    /// Stays open for the app's lifetime, because FileShare.None makes another instance's open
    /// throw IOException.
    /// </summary>
    private FileStream? instanceLock;
    private MailStore? store;

    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    /// <summary>The data directory, unless APP_DATA overrides it.</summary>
    public static string DataDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("APP_DATA");
            // An empty APP_DATA counts as unset and falls back to the roaming application data
            // folder plus "Caldabex".
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Caldabex")
                : dir;
        }
    }

    /// <summary>The directory in the temp folder that holds the HTML message views.</summary>
    public static string HtmlViewDir
        => Path.Combine(Path.GetTempPath(), "CaldabexHtmlViews");

    /// <summary>Removes the HTML message views; best effort, as a file may still be held open.</summary>
    private static void CleanLeftoverViews()
    {
        // Swallowed errors can leave some files behind, and the next start or exit tries again.
        try { if (Directory.Exists(HtmlViewDir)) Directory.Delete(HtmlViewDir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var dataDir = DataDir;
            Directory.CreateDirectory(dataDir);
            try
            {
                // OpenOrCreate lets a lock file left by an earlier run be reused, so only a live
                // handle blocks startup.
                instanceLock = new FileStream(
                    Path.Combine(dataDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                desktop.MainWindow = new Window
                {
                    Title = "Caldabex",
                    Width = 380,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new TextBlock
                    {
                        Text = "Caldabex ist bereits geöffnet.",
                        Margin = new Thickness(24),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                };
                // The base call still runs on this early-return path.
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // Before the store opens the live files: copy back a restore staged earlier.
            try { MailStore.ApplyPendingRestore(dataDir); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            // The OAuth client from the build directory or the data directory.
            GoogleOAuth.Client = GoogleOAuth.LoadClient(AppContext.BaseDirectory, dataDir);

            // Runs before the store and window exist, so a session never sees stale views.
            CleanLeftoverViews();
            store = new MailStore(dataDir);
            var viewModel = new MainViewModel(store);

            desktop.MainWindow = new MainWindow(viewModel, KeyMap.Load(dataDir));
            // The lock is disposed last, so a new instance cannot start until the store is closed.
            desktop.Exit += (_, _) =>
            {
                CleanLeftoverViews();
                viewModel.Dispose();
                store.Dispose();
                instanceLock.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
