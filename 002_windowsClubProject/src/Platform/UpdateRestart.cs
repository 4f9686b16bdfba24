/*
 * Restarts the app on Linux once another version has been installed into its own directory, which
 * is signalled by a VERSION file whose text differs from the running version. Check is meant to be
 * called repeatedly. It gathers the inputs, passes them to Decide, which only compares them, and
 * then acts on the answer. Two static fields carry state between calls: when the current wait
 * began, and a latch that stops all further checks once a restart has started.
 */
using System;
using System.IO;

namespace windowsClubProject.Platform
{
    // A band download's sensor session is torn down by a restart, so a newly installed version waits
    // for it - BOUNDED by MaxWait, so a session that never ends can't hold the update back.
    public static class UpdateRestart
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdateRestart));

        public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(15);
        public const string WaitingText = "Update installed: the app will restart when the band download finishes";

        /// <summary>
        /// MinValue means not waiting. It is set on the first Wait and never reset here, so MaxWait
        /// counts from the first time a download held the restart back.
        /// </summary>
        private static DateTime waitingSince = DateTime.MinValue;
        private static bool restarting;

        /// <returns>true while any sensor session is in flight</returns>
        public static bool Downloading
        {
            get { return DownloadManager.currentlyDownloading || ComPort.currentDownloadingBand != 0; }
        }

        public enum Action { None, Wait, Restart }

        /// <returns>What to do about a version installed next to the running one</returns>
        /// <example>
        /// Decide("2.0.37", "2.0.36", downloading: true, waitingSince: now - 15min, now) = Restart  // the wait is up
        /// Decide("2.0.37", "2.0.36", downloading: false, default, now) = Restart
        /// Decide("2.0.37", "2.0.37", downloading: true, default, now)  = None  // already running it
        /// Decide(null, "2.0.36", downloading: true, now, now)          = None  // no VERSION file
        /// </example>
        public static Action Decide(
            string installed,
            string running,
            bool downloading,
            DateTime waitingSince,
            DateTime now)
        {
            // The versions are compared normalized, as UpdateNotice does (2.0.37 is 2.0.37.0), or
            // as texts when one doesn't parse, so any other installed version, older or newer,
            // leads past these lines.
            if (string.IsNullOrEmpty(installed) || installed == running) return Action.None;
            if (BribeRo.Updates.WindowsUpdates.ParseVersion(installed) is Version parsed && parsed == BribeRo.Updates.WindowsUpdates.ParseVersion(running)) return Action.None;
            if (!downloading) return Action.Restart;
            // Example: with waiting begun at t, a check at t+14 min gives Wait and one at t+15 min
            // gives Restart. A MinValue start means the wait has not begun, so the first busy
            // check always gives Wait.
            if (waitingSince != DateTime.MinValue && now - waitingSince >= MaxWait) return Action.Restart;
            return Action.Wait;
        }

        /// <summary>Called periodically; acts only when another version was installed in place</summary>
        public static void Check()
        {
            if (!OperatingSystem.IsLinux() || restarting) return;
            try
            {
                string stampPath = Path.Combine(Application.StartupPath, "VERSION");
                // The file's presence is what marks this directory as an in-place install.
                if (!File.Exists(stampPath)) return;   // no in-place install here
                string installed = File.ReadAllText(stampPath).Trim();
                string running = windowsClubProject.Properties.Settings.Default.productVersion;
                // Read once, so the decision and the log line below agree.
                bool busy = Downloading;
                DateTime now = DateTime.UtcNow;

                switch (Decide(installed, running, busy, waitingSince, now))
                {
                    case Action.None:
                        break;
                    case Action.Wait:
                        // Only the first Wait starts the clock, writes the log line and shows the
                        // notice; later Waits do nothing.
                        if (waitingSince == DateTime.MinValue)
                        {
                            waitingSince = now;
                            log.Info("Version " + installed + " is installed; restarting once the band download finishes (at most "
                                     + MaxWait.TotalMinutes + " minutes)");
                            MainForm.RequestUpdateInfoLabel(WaitingText, 60000);
                        }
                        break;
                    case Action.Restart:
                        // Set before restarting, so any Check call that follows returns at once
                        // while the app shuts down.
                        restarting = true;
                        if (busy) log.Info("Version " + installed + " is installed (running " + running + "): restarting after waiting "
                            + MaxWait.TotalMinutes + " minutes for the band download; it carries on after the restart");
                        else log.Info("Version " + installed + " is installed (running " + running + "): restarting");
                        Application.Restart();
                        break;
                }
            }
            catch (Exception e) { log.Info("Update restart check failed " + e.Message); }
        }
    }
}
