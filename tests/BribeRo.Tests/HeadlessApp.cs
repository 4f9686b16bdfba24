/*
 * Runs the app's windows without a display: the app's own App class on Avalonia's headless
 * platform, readied as Program.Main readies it (the core's start-up, in the tests' data folder,
 * TestDataRoot). Every window that opens is noted, so a test can answer the dialogs a job brings up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BribeRo.Tests.HeadlessApp))]

namespace BribeRo.Tests;

public static class HeadlessApp
{
    /// <summary>Windows opened since the session started, oldest first.</summary>
    public static readonly List<Window> Opened = new();

    private static bool started;

    public static AppBuilder BuildAvaloniaApp()
    {
        // A headless session may be built more than once in a run; the core starts once.
        if (!started)
        {
            started = true;
            TestDataRoot.StartCore();
            Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { lock (Opened) Opened.Add(w); });
        }
        return AppBuilder.Configure<BribeRo.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
