/*
 * Runs the app's external update script on Linux and, after a check, hands off to the update
 * report. FindUpdater looks in two fixed places. Run starts the script with its mode and waits
 * briefly to catch a failure at startup. It then starts the report from the log position recorded
 * before the launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using BribeRo.Updates;

namespace windowsClubProject.Platform
{
    // Linux updates: the melviza-update script, run as its own process, checks for and installs a new
    // build; a check is followed by the update report.
    public sealed class LinuxUpdater : IUpdater
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LinuxUpdater));

        /// <summary>melviza-update's path: next to the application, else in the installed layout</summary>
        public static string FindUpdater()
        {
            // The copy next to the running app is tried first, so it takes precedence over the
            // installed layout.
            foreach (string candidate in new[] {
                Path.Combine(Application.StartupPath, "melviza-update"),
                "/usr/lib/bribero/melviza-update" })
                if (File.Exists(candidate)) return candidate;
            return null;
        }

        public void Run(string mode)   // "check" or "cleanup"
        {
            string script = FindUpdater();
            if (script == null)
            {
                log.Info("Update script not available (melviza-update)");
                return;
            }
            // Recorded before the script starts, so the report begins at the log's length as it
            // stood before this run.
            long reportBaseline = UpdateReport.LogLength();
            try
            {
                log.Info("Running update checker : " + script + " " + mode);
                ProcessStartInfo psi = new ProcessStartInfo(script, new[] { mode }) { UseShellExecute = false };
                using (Process process = Process.Start(psi))
                {
                    // give the script five seconds: a quick non-zero exit means it couldn't start
                    process?.WaitForExit(5000);
                    // A script still running after five seconds is left alone and counted as
                    // started. Disposing the Process object does not stop it.
                    if (process != null && process.HasExited && process.ExitCode != 0)
                    {
                        if (mode == "check")
                            MessageBox.Show("Couldn't start the update check. Please contact MELVIZA support.");
                        // A failed cleanup only returns; only a failed check is shown to the user.
                        return;
                    }
                }
            }
            catch (Exception e) { log.Info("Error running update script " + e); return; }
            if (mode == "check") UpdateReport.Start(reportBaseline);
        }
    }
}
