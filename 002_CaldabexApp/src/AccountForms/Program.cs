/*
 * Starts the desktop app by passing the command-line arguments to a classic desktop lifetime built
 * from the configured Avalonia builder.
 */
using System;
using Avalonia;
using Avalonia.Logging;

namespace AccountForms;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAppBuilder().StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// The builder detects the platform, applies the Inter font, and traces only warnings or more
    /// severe log events.
    /// </summary>
    public static AppBuilder BuildAppBuilder()
        => AppBuilder.Configure<Caldabex.App.App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
