/*
 * Builds a health report for a Debian-style Linux host by reading system files and running
 * read-only apt-get, apt-config and dpkg-query commands. Run is the single entry point. It calls
 * the small parsers in a fixed order, adds one key per probe to a PatchCheck.Report, and raises a
 * flag wherever a value is out of line. The parsers are public and take raw text, so they can be
 * fed sample file contents. The private helpers do the I/O and turn every failure into an empty
 * string, null or DateTime.MinValue. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace windowsClubProject.Platform
{
    // The Linux host-health collector. Every probe reads files or dry-runs a command, so the app needs
    // no elevation. Host problems become flags in the report, never exceptions.
    public static class LinuxPatchCheck
    {
        // A package list cache older than this has missed OS updates. apt-get update runs DAILY through
        // apt-daily.timer, so 3 days is deliberately loose: ALL timer updates failing (pending release
        // upgrade, EOL repos, no network) is the signal, not one flaky run.
        public const int ListsMaxAgeDays = 3;

        public static PatchCheck.Report Run()
        {
            PatchCheck.Report r = new PatchCheck.Report();
            // Read once, so every age in this report is measured against the same local instant.
            DateTime now = DateTime.Now;
            // A missing or unreadable os-release gives empty text, which OsName turns into
            // "Linux".
            r.Add("os", OsName(ReadOrEmpty("/etc/os-release")));

            // --- pending updates: a dry run against the cached package lists
            string sim = RunCommand("apt-get",
                new[] { "-s", "-o", "Debug::NoLocking=1", "dist-upgrade" }, TimeSpan.FromMinutes(2));
            // Null covers a missing apt-get, a non-zero exit and the two-minute timeout alike, so
            // none of them can be told apart here; pending is then reported as unknown rather than
            // 0.
            if (sim == null)
            {
                r.Add("pending", "unknown");
                r.Flag("APT-CHECK-FAILED");
            }
            else
            {
                (int pending, int security) = CountPending(sim);
                r.Add("pending", pending.ToString());
                r.Add("security", security.ToString());
                // Any Inst line raises PENDING-UPDATES, and SECURITY-UPDATES is added on top, so a
                // security update always carries both flags.
                if (pending > 0) r.Flag("PENDING-UPDATES");
                if (security > 0) r.Flag("SECURITY-UPDATES");
            }

            // --- apt package list cache age
            DateTime refreshed = ListsRefreshed();
            r.Add("lists", PatchCheck.Age(refreshed, now));
            // MinValue means neither a stamp nor a Release file was found, and it is excluded so
            // an unknown age never raises LISTS-OLD. With the limit of 3, lists refreshed 3 days
            // and 1 hour ago are flagged; lists exactly 3 days old are not.
            if (refreshed != DateTime.MinValue && now - refreshed > TimeSpan.FromDays(ListsMaxAgeDays))
                r.Flag("LISTS-OLD");

            // --- automatic updates: the effective config, not which binaries happen to be installed
            string aptConfig = RunCommand("apt-config", new[] { "dump" }, TimeSpan.FromSeconds(30)) ?? "";
            // Both the binary and both periodic settings are needed. An apt-config failure leaves
            // the dump empty, which reads as off.
            bool autoUpdates = File.Exists("/usr/bin/unattended-upgrade") && AutoUpdatesOn(aptConfig);
            r.Add("autoupdates", autoUpdates ? "on" : "off");
            if (!autoUpdates) r.Flag("AUTO-UPDATES-OFF");

            // --- a newer kernel installed but not running: /boot/vmlinuz links to the newest installed
            // kernel, /proc/sys/kernel/osrelease names the running one.
            string running = ReadOrEmpty("/proc/sys/kernel/osrelease").Trim();
            string newest = NewestKernel(LinkTarget("/boot/vmlinuz"));
            // Example: running 6.1.0-18-amd64 with /boot/vmlinuz pointing at
            // vmlinuz-6.1.0-21-amd64 gives "6.1.0-18-amd64/6.1.0-21-amd64" plus the flag. With no
            // link, newest is empty and only the running kernel is shown.
            r.Add("kernel", running + (newest.Length > 0 && newest != running ? "/" + newest : ""));
            if (newest.Length > 0 && newest != running) r.Flag("OLD-KERNEL-RUNNING");

            // --- reboot-required flag
            bool reboot = File.Exists("/var/run/reboot-required");
            // Only the file's presence counts; its contents are not read.
            r.Add("reboot", reboot ? "YES" : "no");
            if (reboot) r.Flag("REBOOT-NEEDED");

            // --- uptime
            r.Add("uptime", UptimeDays(ReadOrEmpty("/proc/uptime")));

            // --- Java: the installed versions; Java 8 is flagged
            string javaVersions = JavaVersions();
            r.Add("java", javaVersions.Length == 0 ? "none" : javaVersions);
            // Matched as substrings of the comma-joined directory names, so any entry containing
            // "-8-" or "1.8", such as java-8-openjdk-amd64, raises JAVA8.
            if (javaVersions.Contains("-8-") || javaVersions.Contains("1.8")) r.Flag("JAVA8");

            // --- the old /opt/melviza_dock install
            if (Directory.Exists("/opt/melviza_dock")) r.Flag("OLD-DOCK-APP");

            // --- TeamViewer, and the OS release-upgrade prompt
            PatchCheck.AddTeamViewer(r,
                PackageVersion("teamviewer-host") ?? PackageVersion("teamviewer"));

            // A missing file or a missing Prompt= line gives "not-set", which is not "never" and
            // so raises the flag; only an explicit Prompt=never avoids it.
            string release = ReleasePrompt(ReadOrEmpty("/etc/update-manager/release-upgrades"));
            r.Add("release", release);
            if (release != "never") r.Flag("RELEASE-PROMPT-ON");

            // --- disk space
            PatchCheck.AddDisk(r, "disk", "/", 90);
            // /boot gets its own entry only when /proc/mounts lists it as a mount point; otherwise
            // it lives on the root filesystem already measured.
            if (IsSeparateMount("/boot")) PatchCheck.AddDisk(r, "boot", "/boot", 85);

            return r;
        }

        // /etc/os-release is KEY=value lines: the PRETTY_NAME value without its quotes, else "Linux".
        public static string OsName(string osRelease)
        {
            // The first PRETTY_NAME line wins. Trim drops a trailing '\r' before the quotes are
            // stripped, so PRETTY_NAME="Debian GNU/Linux 12" gives Debian GNU/Linux 12.
            foreach (string line in (osRelease ?? "").Split('\n'))
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    return line.Substring("PRETTY_NAME=".Length).Trim().Trim('"');
            return "Linux";
        }

        // apt-get's simulation of a dist-upgrade: one Inst line per package it would install or
        // upgrade (removals are "Remv"). pending = dist-upgrade, so held-back updates count.
        // security = those of them from the -security suite.
        public static (int pending, int security) CountPending(string simulation)
        {
            int pending = 0, security = 0;
            // Only Inst lines count, so the Conf and Remv lines of the same simulation never add
            // to pending.
            foreach (string line in (simulation ?? "").Split('\n'))
            {
                if (!line.StartsWith("Inst ", StringComparison.Ordinal)) continue;
                pending++;
                // A substring match anywhere on the line: an Inst line whose origin reads
                // "stable-security [amd64]" counts toward both totals.
                if (line.Contains("-security")) security++;
            }
            return (pending, security);
        }

        // Automatic updates are on when both periodic settings of the effective apt config are on.
        public static bool AutoUpdatesOn(string aptConfigDump)
        {
            // Value finds the dump line of the form name "value"; at the start of a line, with the
            // name escaped so its colons stay literal. A key missing from the dump gives "", which
            // counts as off.
            string Value(string name)
            {
                Match m = Regex.Match(aptConfigDump ?? "",
                    "^" + Regex.Escape(name) + " \"([^\"]*)\";", RegexOptions.Multiline);
                return m.Success ? m.Groups[1].Value : "";
            }
            // Empty, "0" and "false" in any casing are off; "1", "true" or any other text is on.
            static bool On(string v) => v.Length > 0 && v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase);
            // both periodic knobs: the unattended-upgrade flag alone leaves APT lists frozen when the
            // lists run is off
            return On(Value("APT::Periodic::Update-Package-Lists")) && On(Value("APT::Periodic::Unattended-Upgrade"));
        }

        public static string NewestKernel(string vmlinuzTarget)
        {
            // Only the link target's file name matters, so a relative vmlinuz-6.1.0-21-amd64 and
            // an absolute /boot/vmlinuz-6.1.0-21-amd64 both give 6.1.0-21-amd64. Any other name
            // gives "", which Run treats as unknown.
            string file = Path.GetFileName(vmlinuzTarget ?? "");
            return file.StartsWith("vmlinuz-", StringComparison.Ordinal) ? file.Substring("vmlinuz-".Length) : "";
        }

        // The Prompt= setting of update-manager's release-upgrades file, lower-cased; "not-set" when absent.
        public static string ReleasePrompt(string releaseUpgrades)
        {
            foreach (string line in (releaseUpgrades ?? "").Split('\n'))
            {
                string t = line.Trim();
                // The first match wins, case-insensitive after trimming. A commented-out
                // #Prompt=lts line does not start with Prompt= and is skipped.
                if (t.StartsWith("Prompt=", StringComparison.OrdinalIgnoreCase))
                    return t.Substring("Prompt=".Length).Trim().ToLowerInvariant();
            }
            return "not-set";
        }

        // --- uptime in whole days, from /proc/uptime's "<seconds> <idle seconds>"
        public static string UptimeDays(string procUptime)
        {
            double seconds;
            // Only the first field is parsed, with the invariant culture so '.' is the decimal
            // point in any locale. For example, "1234567.89 9876.5" gives 1234567.89 seconds.
            if (!double.TryParse((procUptime ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "",
                    NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                return "unknown";
            // The result is truncated, not rounded: 1234567.89 / 86400 ≈ 14.29 gives "14d", and
            // anything under a day gives "0d".
            return ((int)(seconds / 86400)) + "d";
        }

        // --- apt package list cache age: when "apt-get update" last succeeded, from the periodic
        // stamp, else the newest Release file in the lists directory
        private static DateTime ListsRefreshed()
        {
            // Both sources give local file times, matching the DateTime.Now that Run compares them
            // with.
            if (File.Exists("/var/lib/apt/periodic/update-success-stamp"))
                return File.GetLastWriteTime("/var/lib/apt/periodic/update-success-stamp");
            try
            {
                // InRelease and Release files both match *Release, and the newest write time
                // stands for the last refresh. An empty or unreadable directory gives MinValue.
                return Directory.GetFiles("/var/lib/apt/lists", "*Release")
                    .Select(File.GetLastWriteTime).DefaultIfEmpty(DateTime.MinValue).Max();
            }
            catch { return DateTime.MinValue; }
        }

        // --- Java: every installed version under /usr/lib/jvm (symlinked alternatives and hidden
        // entries are skipped), comma-joined
        private static string JavaVersions()
        {
            try
            {
                // A missing directory gives "", which Run reports as none.
                if (!Directory.Exists("/usr/lib/jvm")) return "";
                return string.Join(",",
                    new DirectoryInfo("/usr/lib/jvm").GetDirectories()
                        .Where(d => d.LinkTarget == null && !d.Name.StartsWith(".", StringComparison.Ordinal))
                        .Select(d => d.Name)
                        .OrderBy(n => n, StringComparer.Ordinal));
            }
            catch { return ""; }
        }

        // --- an installed package's version, via dpkg; null when it isn't installed
        internal static string PackageVersion(string package)
        {
            // The format prints status and version joined by '|', for example "install ok
            // installed|1.2.3".
            string o = RunCommand("dpkg-query", new[] { "-W", "-f=${Status}|${Version}", package },
                TimeSpan.FromSeconds(30));
            // dpkg-query exits non-zero for a package it has never known, and RunCommand turns
            // that exit into null.
            if (o == null) return null;
            string[] f = o.Trim().Split('|');
            // A removed but unpurged package reports another status, such as "deinstall ok
            // config-files", and is treated as absent. So is an empty version.
            return f.Length == 2 && f[0].Contains("install ok installed") && f[1].Length > 0 ? f[1] : null;
        }

        private static bool IsSeparateMount(string path)
        {
            // Fields are space-separated with the mount point second, as in "/dev/sda1 /boot ext4
            // rw 0 0". An exact match is needed, so a /boot/efi mount alone does not count.
            foreach (string line in ReadOrEmpty("/proc/mounts").Split('\n'))
            {
                string[] f = line.Split(' ');
                if (f.Length > 1 && f[1] == path) return true;
            }
            return false;
        }

        private static string LinkTarget(string path)
        {
            // A path that is not a link (null target) and any error both give "", which
            // NewestKernel maps to no kernel.
            try { return new FileInfo(path).LinkTarget ?? ""; } catch { return ""; }
        }

        private static string ReadOrEmpty(string path)
        {
            // Missing and unreadable files both give "", so every parser sees empty text instead
            // of an exception.
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch { return ""; }
        }

        // stdout, or null on timeout/failure. A hung command is killed along with its children.
        internal static string RunCommand(string file, IEnumerable<string> args, TimeSpan timeout)
        {
            try
            {
                // With stderr redirected, a failing command's messages stay off the app's console.
                ProcessStartInfo psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // ArgumentList passes each argument as-is, with no shell parsing or quoting.
                foreach (string a in args) psi.ArgumentList.Add(a);
                // Forcing the C locale keeps the output untranslated, so the fixed English strings
                // the parsers look for stay as they are.
                psi.Environment["LC_ALL"] = "C";
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // Both pipes are drained asynchronously before the wait, so a command with a
                    // lot of output cannot block on a full pipe and run into the timeout.
                    Task<string> read = p.StandardOutput.ReadToEndAsync();
                    p.StandardError.ReadToEndAsync();
                    // The timeout differs per call: two minutes for the apt-get simulation, thirty
                    // seconds for apt-config and dpkg-query.
                    if (!p.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        // Kill(true) ends the whole process tree. A failure to kill is ignored,
                        // since null is returned either way.
                        try { p.Kill(true); } catch { }
                        return null;
                    }
                    // Only a zero exit yields output; whatever a failing command printed is
                    // discarded.
                    return p.ExitCode == 0 ? read.Result : null;
                }
            }
            catch { return null; }
        }
    }
}
