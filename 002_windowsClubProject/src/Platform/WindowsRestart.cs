/*
 * Registers the running program with Windows so it is started again with the given arguments after
 * an update closes it; on other systems, and when registration fails, it only logs and returns.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using log4net;

namespace windowsClubProject.Platform;

public static class WindowsRestart
{
    static readonly ILog log = LogManager.GetLogger(typeof(WindowsRestart));

    const int RESTART_NO_CRASH = 0x1;
    const int RESTART_NO_HANG = 0x2;
    const int RESTART_NO_REBOOT = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string? pwzCommandline, int dwFlags);

    public static void Register(string arguments)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            // The flags rule out restarts after a crash, a hang or a reboot; a nonzero HRESULT
            // means registration failed.
            int hr = RegisterApplicationRestart(arguments, RESTART_NO_CRASH | RESTART_NO_HANG | RESTART_NO_REBOOT);
            if (hr != 0)
                log.Info("Couldn't register for restart after an update: 0x" + hr.ToString("X8"));
        }
        catch (Exception ex)
        {
            log.Info("Couldn't register for restart after an update: " + ex.Message);
        }
    }
}
