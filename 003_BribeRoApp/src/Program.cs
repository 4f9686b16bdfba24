/*
 * Reads the command-line flags, initializes the core and applies the saved UI language. At session
 * start it exits when a copy already runs in this Windows account. It then registers for restart
 * with matching flags and starts Avalonia.
 */
using System;
using Avalonia;
using windowsClubProject;
using windowsClubProject.Platform;

namespace BribeRo.App;

static class Program
{
    /// <summary>Kiosk mode: true when the app was started with --kiosk.</summary>
    public static bool Kiosk { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        Kiosk = args.Contains("--kiosk");
        Startup.Initialize();
        UiLanguage.Apply(windowsClubProject.Properties.Settings.Default.uiLanguage);
        // Launched at session start: exit if already running in this Windows account.
        if (args.Contains("--session-start") && Startup.AlreadyRunningInThisSession()) {
            log4net.LogManager.GetLogger(typeof(Program)).Info("Session start: already running in this Windows account");
            return 0;
        }
        // The restart command carries --session-start so a relaunch exits if a copy already runs,
        // and it keeps --kiosk when kiosk mode is on.
        WindowsRestart.Register("--session-start" + (Kiosk ? " --kiosk" : ""));

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
