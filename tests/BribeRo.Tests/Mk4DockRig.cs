/*
 * What the MK4 dock tests share, as a class fixture: for the test class, the program's own HID
 * (master, second tower and monitor), swipe, download and card reader loops, with the settings a
 * club would set (MK4 dock, card reader on the stand-in's port, the pool paid for), stopped again
 * when the class is done; and the device stand-ins (stubs/Devices) started as processes in the
 * private mount namespace that stubs/run-with-stand-ins.sh gives the tests.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using DeviceStubs;
using Xunit;
using windowsClubProject;
using windowsClubProject.Properties;

namespace BribeRo.Tests;

public sealed class Mk4DockRig : IDisposable
{
    static StandIn reader;
    readonly ProgramLoops loops = new();
    /// <summary>Every info label text the program has asked the main window to show.</summary>
    public static readonly ConcurrentQueue<string> InfoLabels = new();
    static readonly Action<string, int> onInfoLabel = (text, _) => InfoLabels.Enqueue(text);

    public Mk4DockRig()
    {
        if (Environment.GetEnvironmentVariable("STANDINS_DEVICES") == null)
            throw new InvalidOperationException("run the tests with stubs/run-with-stand-ins.sh");
        WebApiJobsTests.PaidPool();
        reader = StandIn.Start("reader", "--name", "mk4reader");
        var s = Settings.Default;
        s.dockLegacyMode = "MK4";
        s.useComPort = true;
        s.comPortReader = reader.Send("path").Substring(3);
        AppPaths.EnsureFolders();
        MainForm.downloadPath = AppPaths.Download;
        MainForm.uploadPath = AppPaths.Upload;
        DatabaseQueries.CreateSessionDataTable();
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
    /// looks at once) and stopped on Dispose. Until then, web API calls go through a proxy setting
    /// to a closed port on this machine, so the swim's upload fails here.</summary>
    public static IDisposable StartUploader()
    {
        var s = Settings.Default;
        var before = (s.manualProxy, MainForm.proxyHost, MainForm.proxyPort);
        (s.manualProxy, MainForm.proxyHost, MainForm.proxyPort) = (true, "127.0.0.1", "9");
        var uploader = new ProgramLoops();
        uploader.Start(Uploader.UploaderThread, Uploader.UploaderReset);
        return new Restore(() =>
        {
            uploader.Dispose();
            (s.manualProxy, MainForm.proxyHost, MainForm.proxyPort) = before;
        });
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    internal static StandIn Reader => reader;

    /// <summary>An MK4 dock stand-in, seen connected and answering by the program.</summary>
    internal static StandIn StartDock(params string[] args)
    {
        var dock = StandIn.Start("mk4", args);
        Until(() => MainForm.HIDAttachedState && MainForm.LastDockImage == 2, 5000, "the dock connected and answering");
        return dock;
    }

    public static void Until(Func<bool> condition, int ms, string what)
    {
        var deadline = Environment.TickCount64 + ms;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("waited " + ms + " ms for " + what);
            Thread.Sleep(50);
        }
    }
}

/// <summary>A stand-in process from stubs/Devices, with its control channel.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    readonly string name;

    StandIn(Process process, string name) { this.process = process; this.name = name; }

    public static StandIn Start(string device, params string[] args)
    {
        string name = Array.IndexOf(args, "--name") is int i and >= 0 ? args[i + 1] : device;
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceStubs.dll"));
        info.ArgumentList.Add(device);
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        var ready = process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(15000) || ready.Result?.StartsWith("ready") != true)
        {
            process.Kill();
            throw new InvalidOperationException(device + " stand-in did not start: " + ready.Result);
        }
        return new StandIn(process, name);
    }

    public string Send(string command)
    {
        var answer = Control.Send(name, command);
        Assert.StartsWith("ok", answer);
        return answer;
    }

    /// <summary>The value of key=... in the stand-in's state line.</summary>
    public string State(string key)
    {
        foreach (var word in Send("state").Split(' '))
            if (word.StartsWith(key + "=")) return word[(key.Length + 1)..];
        return null;
    }

    public void Dispose()
    {
        Control.Send(name, "quit");
        if (!process.WaitForExit(5000)) process.Kill();
        if (name == "mk4")
            Mk4DockRig.Until(() => !MainForm.HIDAttachedState && !MainForm.HIDAttachedStateSlave, 5000, "the dock gone");
    }
}
