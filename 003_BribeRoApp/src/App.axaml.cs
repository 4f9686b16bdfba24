/*
 * Sets up a light Fluent theme with DataGrid styles and larger tab headers, then shows a splash
 * window whose Opened handler runs the single-instance check on a background thread. If the check
 * returns false, the splash closes and the app shuts down. Otherwise ShowMain creates the main
 * window, keeps the system awake and routes the core's message and exit events to the UI thread.
 * The splash closes only after the main window has opened.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using BribeRo.App.Views;
using windowsClubProject.Platform;

namespace BribeRo.App;

public sealed class App : Application
{
    public override void Initialize()
    {
        // Light look-and-feel, same family for every widget (desktop software style).
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        // FluentTheme has no DataGrid styles, so the DataGrid Fluent theme is included separately;
        // the base URI is what the include's Source is resolved against.
        Styles.Add(new StyleInclude(new System.Uri("avares://BribeRo.App/")) {
            Source = new System.Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml")
        });

        // Tab headers: roomier type and touch-friendly tap targets.
        var tabs = new Style(x => x.OfType<TabItem>());
        tabs.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 15.0));
        tabs.Setters.Add(new Setter(Layoutable.MinHeightProperty, 34.0));
        tabs.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4)));
        Styles.Add(tabs);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The application ends when the main window closes.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            var splash = new SplashWindow();
            splash.Opened += async (_, _) => {
                // Running the check in Task.Run keeps the UI thread free so the splash stays
                // responsive; a false result shuts the app down before any main window exists.
                if (!await Task.Run(windowsClubProject.Startup.CheckSingleInstance)) {
                    splash.Close();
                    desktop.Shutdown();
                    return;
                }
                ShowMain(desktop, splash);
            };
            splash.Show();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static void ShowMain(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        var main = new MainWindow();
        // Making this the main window before showing it ties the OnMainWindowClose shutdown to it.
        desktop.MainWindow = main;
        PlatformServices.System.KeepSystemAwake(); // stops any configured inactivity suspend

        // Message requests from the core are shown as dialogs over the main window.
        windowsClubProject.MessageBox.ShowRequested += text =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Dialogs.ShowMessage(main, text, "MELVIZA Docking Station"));

        // Exit requests close the main window on the UI thread.
        windowsClubProject.Application.Exiting += () => {
            // Exiting may be raised on any thread; off the UI thread Invoke waits until the window
            // is closed, on it the close runs directly, since a blocking Invoke is not needed
            // there.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                main.CloseForExit();
            else
                Avalonia.Threading.Dispatcher.UIThread.Invoke(main.CloseForExit);
        };

        // The splash stays up until the main window is on screen, then the main window is brought
        // to the front.
        main.Opened += (_, _) => { splash.Close(); main.Activate(); };
        main.Show();
    }
}
