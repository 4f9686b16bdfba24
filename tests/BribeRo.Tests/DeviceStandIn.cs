/*
 * Runs one of the device stand-ins (stubs/Devices) for a test, on a thread of the test process:
 * its device node and sysfs entry appear in the private mount namespace the tests run in
 * (stubs/run-with-stand-ins.sh), and the test drives it through its control socket. Also readies
 * the core as the program does at start-up (in the tests' data folder, TestDataRoot), and waits
 * for a condition with a time limit.
 */
using DeviceStubs;
using Xunit;

namespace BribeRo.Tests;

public sealed class DeviceStandIn : IDisposable
{
    static bool coreReady;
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
        TestDataRoot.StartCore();
        windowsClubProject.DatabaseQueries.CreateSessionDataTable();
        windowsClubProject.DatabaseQueries.CreateBlockedBandsDataTable();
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
