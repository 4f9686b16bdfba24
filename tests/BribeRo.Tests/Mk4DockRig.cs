/*
 * What the MK4 dock tests share, as a class fixture: for the test class, the program's own HID
 * (master, second tower and monitor), swipe, download and card reader loops, with the settings a
 * club would set (MK4 dock, card reader on the stand-in's port, the pool paid for), stopped again
 * when the class is done; and the device stand-ins (stubs/Devices) started as processes in the
 * private mount namespace that stubs/run-with-stand-ins.sh gives the tests.
 */
using System.Collections.Concurrent;
using System.Reflection;
using windowsClubProject;
using windowsClubProject.Properties;

namespace BribeRo.Tests;

public sealed class Mk4DockRig : IDisposable
{
    static DeviceStandIn reader;
    readonly ProgramLoops loops = new();
    /// <summary>Every info label text the program has asked the main window to show.</summary>
    public static readonly ConcurrentQueue<string> InfoLabels = new();
    static readonly Action<string, int> onInfoLabel = (text, _) => InfoLabels.Enqueue(text);

    public Mk4DockRig()
    {
        if (Environment.GetEnvironmentVariable("STANDINS_DEVICES") == null)
            throw new InvalidOperationException("run the tests with stubs/run-with-stand-ins.sh");
        WebApiJobsTests.PaidPool();
        reader = DeviceStandIn.Start("reader", "--name", "mk4reader");
        var s = Settings.Default;
        s.dockLegacyMode = "MK4";
        s.useComPort = true;
        s.comPortReader = reader.Send("path");
        MainForm.downloadPath = AppPaths.Download;
        MainForm.uploadPath = AppPaths.Upload;
        MainForm.InfoLabelRequested += onInfoLabel;
        // MainForm.StartHid's three loops (it starts them once a process, so they are started here
        // as it starts them, each with the event its StopHid sets).
        foreach (var (loop, stop) in new[] { ("ReadWriteThread", "ReadWriteThreadReset"), ("ReadWriteThreadSlave", "ReadWriteThreadSlaveReset"), ("HidMonitorThread", "HidMonitorReset") })
            loops.Start(typeof(MainForm).GetMethod(loop, BindingFlags.NonPublic | BindingFlags.Static)!.CreateDelegate<ThreadStart>(),
                (ManualResetEvent)typeof(MainForm).GetField(stop, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
        loops.Start(SwipeReceived.CheckSwipeThread, SwipeReceived.CheckSwipeReset);
        loops.Start(DownloadManager.DownloaderThread, DownloadManager.CheckDownloadManagerReset);
        loops.Start(ReaderComPort.ReaderComPortThread, ReaderComPort.ReaderComPortReset);
    }

    public void Dispose()
    {
        loops.Dispose();
        MainForm.InfoLabelRequested -= onInfoLabel;
        reader.Dispose();
    }

    /// <summary>The uploader loop, started when a test has put a swim in Upload/ (its first pass
    /// looks at once) and stopped on Dispose.</summary>
    public static IDisposable StartUploader()
    {
        var uploader = new ProgramLoops();
        uploader.Start(Uploader.UploaderThread, Uploader.UploaderReset);
        return uploader;
    }

    internal static DeviceStandIn Reader => reader;

    /// <summary>An MK4 dock stand-in, seen connected and answering by the program.</summary>
    internal static DeviceStandIn StartDock(params string[] args)
    {
        var dock = DeviceStandIn.Start("mk4", args);
        Drive.Until(() => MainForm.HIDAttachedState && MainForm.LastDockImage == 2, 5, "the dock connected and answering");
        return dock;
    }
}
