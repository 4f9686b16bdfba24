/*
 * Runs one of the device stand-ins (stubs/Devices) for a test, as a process of the stand-in
 * program: its device node and sysfs entry appear in the private mount namespace the tests run in
 * (stubs/run-with-stand-ins.sh), and the test drives it through its control socket. Also readies
 * the core as the program does at start-up (in the tests' data folder, TestDataRoot).
 */
using System.Diagnostics;
using DeviceStubs;
using windowsClubProject;
using Xunit;

namespace BribeRo.Tests;

public sealed class DeviceStandIn : IDisposable
{
    readonly Process process;
    readonly string name;

    DeviceStandIn(Process process, string name) { this.process = process; this.name = name; }

    public static DeviceStandIn Start(string device, params string[] args)
    {
        TestDataRoot.StartCore();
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
        return new DeviceStandIn(process, name);
    }

    /// <summary>Sends one control command; the stand-in must accept it. Returns the reply's words after "ok".</summary>
    public string Send(string command)
    {
        var reply = Control.Send(name, command);
        Assert.True(reply != null && reply.StartsWith("ok"), command + ": " + reply);
        return reply.Length > 2 ? reply[3..] : "";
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
            Drive.Until(() => !MainForm.HIDAttachedState && !MainForm.HIDAttachedStateSlave, 5, "the dock gone");
    }
}
