/*
 * Starts an update check in one of two ways: by writing the update service's request file when
 * that service is present, or else by launching updater.exe from the program folder. Only the
 * check mode shows a message or starts a report.
 */
using System.Diagnostics;
using log4net;

namespace windowsClubProject.Platform;

/// <summary>
/// Tell the MELVIZA update service to check for a new version now.
///
/// When the updater service is installed, a check request is handed to it.
/// Otherwise updater.exe next to the program is started instead.
/// </summary>
public sealed class WindowsUpdater : IUpdater
{
    static readonly ILog log = LogManager.GetLogger(typeof(WindowsUpdater));

    public void Run(string mode)
    {
        if (WindowsUpdateState.ServiceInstalled)
        {
            // The log length is read before the request is written and is passed to
            // UpdateReport.Start only for a check; other modes return after logging.
            long reportStart = UpdateReport.LogLength();
            if (!WindowsUpdateState.RequestCheck())
            {
                if (mode == "check")
                    MessageBox.Show("Couldn't start the update check. Please contact MELVIZA support.");
                return;
            }
            log.Info("Asked the MELVIZA Updater service to check for updates (" + mode + ", " +
                WindowsUpdateState.Channel + " channel)");
            if (mode == "check")
                UpdateReport.Start(reportStart);
            return;
        }

        string updater = Path.Combine(Application.StartupPath, "updater.exe");
        if (!File.Exists(updater))
        {
            log.Info("Update file not available@ : " + updater);
            return;
        }
        // Without the service, check maps to /checknow and every other mode maps to /silentall.
        string arg = mode == "check" ? "/checknow" : "/silentall" ;
        try
        {
            log.Info("Running update checker : " + updater + " " + arg);
            using var _ = Process.Start(updater, arg);
        }
        catch (Exception ex)
        {
            log.Info("Error running updater.exe" + ex);
        }
    }
}
