/*
 * Runs the OS patch check of a managed PC: WindowsPatchCheck on Windows, LinuxPatchCheck on Linux.
 * Each fills a Report with named values and raises flags where something is out of line, using the
 * shared helpers here for ages, the TeamViewer version and disk use. Check, called once a minute,
 * starts a run once a day while the PC is marked as managed; RunNow starts one on request. A run
 * takes minutes, so it goes on its own thread, one at a time. Its date and flags are stored in the
 * patchCheckLast and patchCheckFlags settings, which the health report sends, and the whole report
 * goes to the log. The managed switch and the lowest acceptable TeamViewer version are settings
 * the manager controls by command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;

namespace windowsClubProject.Platform
{
    public static class PatchCheck
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PatchCheck));

        private static readonly TimeSpan Every = TimeSpan.FromDays(1);

        /// <summary>
        /// 0 or 1, swapped atomically, so only one run goes at a time.
        /// </summary>
        private static int running;
        /// <summary>
        /// When Check last started a run (local time), so a run that fails is not started again
        /// every minute.
        /// </summary>
        private static DateTime lastStarted = DateTime.MinValue;

        /// <summary>The findings of one patch check, in the order they were added</summary>
        public sealed class Report
        {
            private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            private readonly List<string> flags = new List<string>();

            public void Add(string key, string value)
            {
                values.Add(new KeyValuePair<string, string>(key, value));
            }

            // A flag raised twice is kept once.
            public void Flag(string flag)
            {
                if (!flags.Contains(flag)) flags.Add(flag);
            }

            // @example "PENDING-UPDATES,REBOOT-NEEDED"; "" when nothing was flagged
            public string FlagText => string.Join(",", flags);

            // @example "os=Debian GNU/Linux 12 pending=0 reboot=no"
            public override string ToString() => string.Join(" ", values.Select(v => v.Key + "=" + v.Value));
        }

        /// <summary>How long ago, in whole days: "3d"; "unknown" for DateTime.MinValue</summary>
        public static string Age(DateTime when, DateTime now)
        {
            if (when == DateTime.MinValue) return "unknown";
            // Truncated like the uptime, and a time in the future counts as today.
            return Math.Max(0, (int)(now - when).TotalDays) + "d";
        }

        /// <summary>
        /// The remote support tool's version, "none" when it isn't installed. An installed version
        /// below teamViewerMinVersion raises TEAMVIEWER-OLD.
        /// </summary>
        public static void AddTeamViewer(Report r, string version)
        {
            r.Add("teamviewer", string.IsNullOrEmpty(version) ? "none" : version);
            Version installed = ParseVersion(version);
            Version minimum = ParseVersion(Properties.Settings.Default.teamViewerMinVersion);
            if (installed != null && minimum != null && installed < minimum)
                r.Flag("TEAMVIEWER-OLD");
        }

        /// <summary>
        /// How full the disk holding path is, as "87%" under key; over maxPercent raises
        /// key-FULL in capitals, e.g. DISK-FULL.
        /// </summary>
        public static void AddDisk(Report r, string key, string path, int maxPercent)
        {
            try
            {
                DriveInfo drive = new DriveInfo(path);
                // Space this user could still write counts as free.
                int used = (int)Math.Round(100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize);
                r.Add(key, used + "%");
                if (used > maxPercent) r.Flag(key.ToUpperInvariant() + "-FULL");
            }
            catch (Exception ex)
            {
                r.Add(key, "unknown");
                log.Info("Patch check: couldn't read the disk at " + path + ": " + ex.Message);
            }
        }

        /// <summary>Once a minute: starts the daily run on a managed PC when it is due</summary>
        public static void Check()
        {
            var settings = Properties.Settings.Default;
            DateTime now = DateTime.Now;
            if (!settings.managedPc || now - settings.patchCheckLast < Every || now - lastStarted < Every)
            {
                return;
            }
            lastStarted = now;
            Start("daily");
        }

        /// <summary>The patchcheck command: a run now, managed PC or not</summary>
        public static void RunNow()
        {
            Start("requested");
        }

        private static void Start(string reason)
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
            {
                log.Info("Patch check (" + reason + ") not started: one is already running");
                return;
            }
            Thread thread = new Thread(() =>
            {
                try
                {
                    log.Info("Patch check (" + reason + ") started");
                    Report r = OperatingSystem.IsWindows() ? WindowsPatchCheck.Run() : LinuxPatchCheck.Run();
                    var settings = Properties.Settings.Default;
                    settings.patchCheckLast = DateTime.Now;
                    settings.patchCheckFlags = r.FlagText;
                    settings.Save();
                    log.Info("Patch check: " + r + " | flags: " + (r.FlagText.Length > 0 ? r.FlagText : "none"));
                }
                catch (Exception ex) { log.Info("Patch check failed: " + ex); }
                finally { Interlocked.Exchange(ref running, 0); }
            }) { IsBackground = true, Name = "Patch check" };
            thread.Start();
        }

        /// <summary>
        /// Parts missing from the text count as 0, so "15.50" equals "15.50.0.0"; null for text
        /// that is not a version.
        /// </summary>
        /// @example ParseVersion("15.50.5") = 15.50.5.0; ParseVersion("latest") = null
        public static Version ParseVersion(string text) => BribeRo.Updates.WindowsUpdates.ParseVersion(text);

        /// <summary>The managedpcon/managedpcoff commands: whether this PC gets the daily patch check</summary>
        public static void SetManaged(bool on, string adminName)
        {
            var settings = Properties.Settings.Default;
            settings.managedPc = on;
            settings.Save();
            CommonFunctions.updatePoolSettingsJson();
            log.Info("Managed PC " + (on ? "on: the patch check runs daily" : "off") + " (by " + adminName + ")");
        }

        /// <summary>The teamviewermin command: the lowest TeamViewer version that isn't flagged</summary>
        public static void SetTeamViewerMin(string version)
        {
            version = (version ?? "").Trim();
            if (ParseVersion(version) == null)
            {
                log.Info("TeamViewer minimum version not changed: \"" + version + "\" is not a version");
                return;
            }
            var settings = Properties.Settings.Default;
            settings.teamViewerMinVersion = version;
            settings.Save();
            CommonFunctions.updatePoolSettingsJson();
            log.Info("TeamViewer minimum version set to " + version);
        }

        // One line for the settings window
        public static string StatusText()
        {
            var settings = Properties.Settings.Default;
            if (!settings.managedPc)
            {
                return "Patch check is off: this PC is not managed";
            }
            if (settings.patchCheckLast == DateTime.MinValue)
            {
                return "Patch check is on: it runs daily, not run yet";
            }
            return "Patch check is on: last run " + settings.patchCheckLast.ToString("dd/MM/yyyy HH:mm") + ", "
                + (!string.IsNullOrEmpty(settings.patchCheckFlags) ? "flags: " + settings.patchCheckFlags : "nothing flagged");
        }
    }
}
