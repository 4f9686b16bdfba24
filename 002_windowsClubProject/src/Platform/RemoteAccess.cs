/*
 * Watches what MELVIZA support needs to reach and mend the PC: whether TeamViewer and Tailscale are
 * installed and running, whether the OS packages are in a sound state (Linux), whether a restart
 * is waiting, and when the host's self-repair job last looked at the PC and last had to mend
 * something. That job belongs to the installed system, not to this program: it marks each look and
 * each repair by touching the files self-repair/checked and self-repair/repaired in the shared
 * data folder, and only their times are read here. Check, called once a minute, probes the host on
 * a background task at most every ten minutes; the health report sends the results, and ErrorText
 * names a lost way in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BribeRo.Updates;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace windowsClubProject.Platform
{
    public static class RemoteAccess
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RemoteAccess));

        private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
        private static DateTime nextCheck = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, swapped atomically, so only one probe runs at a time.
        /// </summary>
        private static int checking;
        private static bool probed;

        // "15.50.5 running", "15.50.5 not running" or "not installed"; "" until the first probe
        public static string TeamViewer { get; private set; } = "";

        // Tailscale's own state ("Running", "Stopped", "NeedsLogin", ...) or "not running"
        public static string Tailscale { get; private set; } = "";

        // "ok" or "needs repair" (dpkg's audit); "" on Windows
        public static string Packages { get; private set; } = "";

        public static bool RebootRequired { get; private set; }

        // UTC, "yyyy-MM-ddTHH:mm:ssZ"; "" when the self-repair job has left no mark
        public static string LastRepair { get; private set; } = "";
        public static string SelfRepairChecked { get; private set; } = "";

        private static string SelfRepairFolder =>
            Path.Combine(OperatingSystem.IsWindows() ? WindowsUpdates.DataFolder : LinuxSystem.SystemDataDir, "self-repair");

        /// <summary>
        /// For the health report's error text: each way in that is lost, in brackets; "" when all
        /// is well or nothing is known yet.
        /// </summary>
        public static string ErrorText()
        {
            if (!probed) return "";
            string text = "";
            if ((!TeamViewer.EndsWith(" running") || TeamViewer.EndsWith(" not running")) && Tailscale != "Running") text += "[No remote access]";
            if (Packages == "needs repair") text += "[OS packages need repair]";
            return text;
        }

        public static void Check()
        {
            if (DateTime.UtcNow < nextCheck) return;
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            nextCheck = DateTime.UtcNow + Every;
            Task.Run(() =>
            {
                try
                {
                    string teamViewer = TeamViewerState();
                    string tailscale = TailscaleState();
                    string packages = OperatingSystem.IsWindows() ? "" : PackagesState();
                    bool reboot = RebootPending();
                    string lastRepair = Stamp(Path.Combine(SelfRepairFolder, "repaired"));
                    string selfRepairChecked = Stamp(Path.Combine(SelfRepairFolder, "checked"));
                    if (!probed || teamViewer != TeamViewer || tailscale != Tailscale || packages != Packages || reboot != RebootRequired || lastRepair != LastRepair)
                        log.Info("Remote access: TeamViewer " + teamViewer + ", Tailscale " + tailscale
                            + (packages.Length > 0 ? ", packages " + packages : "") + ", reboot " + (reboot ? "required" : "not required")
                            + ", last self-repair " + (lastRepair.Length > 0 ? lastRepair : "none"));
                    TeamViewer = teamViewer;
                    Tailscale = tailscale;
                    Packages = packages;
                    RebootRequired = reboot;
                    LastRepair = lastRepair;
                    SelfRepairChecked = selfRepairChecked;
                    probed = true;
                }
                catch (Exception ex) { LogLevels.InfoEvery(log, "remote access", TimeSpan.FromHours(6), "Remote access check failed: " + ex.Message); }
                finally { Interlocked.Exchange(ref checking, 0); }
            });
        }

        private static string TeamViewerState()
        {
            string version;
            bool running;
            if (OperatingSystem.IsWindows())
            {
                version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer", "Version", null)?.ToString()
                    ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer", "Version", null)?.ToString();
                running = ProcessRunning("TeamViewer_Service");
            }
            else
            {
                version = LinuxPatchCheck.PackageVersion("teamviewer-host") ?? LinuxPatchCheck.PackageVersion("teamviewer");
                running = ProcessRunning("teamviewerd");
            }
            if (string.IsNullOrEmpty(version)) return "not installed";
            return version + (running ? " running" : " not running");
        }

        private static string TailscaleState()
        {
            string tool = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe")
                : "tailscale";
            // A missing tool can't be started and a stopped daemon makes it fail: both give null.
            string output = LinuxPatchCheck.RunCommand(tool, new[] { "status", "--json" }, TimeSpan.FromSeconds(30));
            if (output == null) return "not running";
            try { return (string)JObject.Parse(output)["BackendState"] ?? "unknown"; }
            catch { return "unknown"; }
        }

        // dpkg --audit lists packages left half-installed or unconfigured, and prints nothing
        // when all are sound.
        private static string PackagesState()
        {
            string output = LinuxPatchCheck.RunCommand("dpkg", new[] { "--audit" }, TimeSpan.FromSeconds(30));
            if (output == null) return "unknown";
            return output.Trim().Length == 0 ? "ok" : "needs repair";
        }

        private static bool RebootPending()
        {
            if (!OperatingSystem.IsWindows()) return File.Exists("/var/run/reboot-required");
            foreach (string key in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending" })
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    if (k != null) return true;
            }
            return false;
        }

        // The file's last write time in UTC; "" when there is no such file
        private static string Stamp(string path)
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-ddTHH:mm:ssZ") : "";
        }

        private static bool ProcessRunning(string name)
        {
            Process[] found = Process.GetProcessesByName(name);
            foreach (Process p in found) p.Dispose();
            return found.Length > 0;
        }
    }
}
