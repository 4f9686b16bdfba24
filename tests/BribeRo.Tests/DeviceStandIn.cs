/*
 * Runs one of the device stand-ins (stubs/Devices) for a test, on a thread of the test process:
 * its device node and sysfs entry appear in the private mount namespace the tests run in
 * (stubs/run-with-stand-ins.sh), and the test drives it through its control socket. Also readies
 * the core as the program does at start-up, with the data folder in a fresh temporary folder unless
 * MELVIZA_DATA_DIR already names one, starts the program's swipe thread once, and waits for a
 * condition with a time limit.
 */
using DeviceStubs;
using Xunit;

namespace BribeRo.Tests;

public sealed class DeviceStandIn : IDisposable
{
    static bool coreReady, swipeThread;
    readonly string name;
    readonly Task<int> run;

    DeviceStandIn(Func<string[], int> device, string[] args)
    {
        name = args[Array.IndexOf(args, "--name") + 1];
        run = Task.Factory.StartNew(() => device(args), TaskCreationOptions.LongRunning);
        // The control socket answers once the device node is in place.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            if (run.IsCompleted) throw new InvalidOperationException("stand-in " + name + " stopped", run.Exception);
            try { if (Control.Send(name, "path", 200)?.StartsWith("ok") == true) return; }
            catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < deadline) { }
            Thread.Sleep(50);
        }
    }

    public static DeviceStandIn Start(Func<string[], int> device, params string[] args)
    {
        ReadyCore();
        return new DeviceStandIn(device, args);
    }

    /// <summary>Sends one control command; the stand-in must accept it. Returns the reply's words after "ok".</summary>
    public string Send(string command)
    {
        var reply = Control.Send(name, command);
        Assert.True(reply != null && reply.StartsWith("ok"), command + ": " + reply);
        return reply.Length > 2 ? reply[3..] : "";
    }

    public void Dispose()
    {
        Control.Send(name, "quit");
        run.Wait(5000);
    }

    public static void ReadyCore()
    {
        if (coreReady) return;
        coreReady = true;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MELVIZA_DATA_DIR")))
            Environment.SetEnvironmentVariable("MELVIZA_DATA_DIR", Directory.CreateTempSubdirectory("bribero-devices-").FullName);
        windowsClubProject.Startup.Initialize();
        windowsClubProject.DatabaseQueries.CreateSessionDataTable();
        windowsClubProject.DatabaseQueries.CreateBlockedBandsDataTable();
    }

    /// <summary>The program's swipe thread, started once for the test process as MainForm starts it
    /// once for the program (its first ten seconds take no swipe); there must be only one.</summary>
    public static void StartSwipeThread()
    {
        if (swipeThread) return;
        swipeThread = true;
        new Thread(windowsClubProject.SwipeReceived.CheckSwipeThread) { IsBackground = true }.Start();
    }

    /// <summary>Waits until condition holds; fails the test with what after seconds.</summary>
    public static void Until(Func<bool> condition, double seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting until " + what);
            Thread.Sleep(100);
        }
    }
}
