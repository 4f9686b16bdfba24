/*
 * Tracks whether a newer version of the app is offered and exposes it through NewerVersion. On
 * Windows it reads the state already held by WindowsUpdateState. On Linux it fetches the apt
 * Packages index named in the installed sources file in a background task, at most hourly and one
 * fetch at a time. Latest picks the highest Version: line, and Newer compares it with the running
 * version after treating missing parts as zero.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BribeRo.Updates;

namespace windowsClubProject.Platform
{
    public static class UpdateNotice
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdateNotice));

        private const string SourcesFile = "/usr/share/bribero/apt/bribero.sources";
        private static readonly TimeSpan Every = TimeSpan.FromHours(1);

        /// <summary>
        /// nextCheck is in UTC.
        /// </summary>
        private static DateTime nextCheck = DateTime.MinValue;
        /// <summary>
        /// Holds 0 or 1 and is swapped atomically, so overlapping Check calls start at most one
        /// fetch.
        /// </summary>
        private static int checking;

        /// <summary>The newer version currently offered; null while there is none</summary>
        public static string NewerVersion { get; private set; }

        public static int Installing;

        /// <summary>Looks for a newer version; on Linux at most hourly, off the UI thread</summary>
        public static void Check()
        {
            if (OperatingSystem.IsWindows())
            {
                string offered = null;
                UpdaterStatus status = WindowsUpdateState.Status;
                // A disabled updater or no available version leaves offered null, which clears any
                // earlier notice.
                if (status?.Available != null && status.State != "disabled")
                    offered = Newer(status.Available, windowsClubProject.Properties.Settings.Default.productVersion);

                if (offered != NewerVersion && offered != null)
                    log.Info($"Club MELVIZA {offered} is available on the {status.Channel} channel (running {windowsClubProject.Properties.Settings.Default.productVersion})");
                NewerVersion = offered;
                return;
            }
            if (!OperatingSystem.IsLinux() || DateTime.UtcNow < nextCheck) return;
            if (Interlocked.Exchange(ref checking, 1) == 1) return;
            // Set before the fetch, so a failed fetch also waits a full hour before the next try.
            nextCheck = DateTime.UtcNow + Every;
            Task.Run(async () =>
            {
                try
                {
                    string url = RepositoryUrl();
                    if (url == null) return;
                    // Every architecture other than Arm64 is treated as amd64.
                    string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "amd64";
                    using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(30.0));
                    string packages = await MelvizaHttp.Client.GetStringAsync($"{url.TrimEnd('/')}/dists/stable/main/binary-{arch}/Packages", cts.Token);
                    string running = windowsClubProject.Properties.Settings.Default.productVersion;
                    string newer = Newer(Latest(packages), running);
                    if (newer != NewerVersion)
                        log.Info(newer == null ? $"Club MELVIZA is up to date ({running})"
                                               : $"Club MELVIZA {newer} is available (running {running})");
                    NewerVersion = newer;
                }
                catch (Exception ex) { LogLevels.InfoEvery(log, "update notice", TimeSpan.FromHours(6), "Couldn't read the latest version from the update server: " + ex.Message); }
                finally { Interlocked.Exchange(ref checking, 0); }
            });
        }

        /// <returns>The apt source's URI; null when the source file is absent or names none</returns>
        public static string RepositoryUrl()
        {
            if (!File.Exists(SourcesFile)) return null;
            foreach (string line in File.ReadAllLines(SourcesFile))
                if (line.StartsWith("URIs:", StringComparison.Ordinal)) return line.Substring(5).Trim();
            return null;
        }

        /// <returns>The newest version in a Packages index; null for no parseable stanza</returns>
        /// @example Latest("Package: bribero\nVersion: 2.0.36\n") = "2.0.36"
        public static string Latest(string packages)
        {
            Version best = null;
            string bestText = null;
            // Every stanza's Version: line is considered whatever its Package: is, so the highest
            // version in the index wins.
            foreach (string line in packages.Split('\n'))
            {
                string t = line.Trim();
                if (!t.StartsWith("Version:", StringComparison.Ordinal)) continue;
                string text = t.Substring(8).Trim();
                // A version such as 2.0.36-1 fails Version.TryParse and is skipped. The best
                // version's original text is returned, not its normalized form.
                if (Version.TryParse(text, out Version v) && (best == null || v > best)) { best = v; bestText = text; }
            }
            return bestText;
        }

        /// <returns>The offered version when it is newer than what is running; null otherwise</returns>
        /// <remarks>Versions are compared NORMALIZED: released ones carry a revision (2.0.35.0) while built ones don't (2.0.37)</remarks>
        /// @example Newer("2.0.36", "2.0.35.0") = "2.0.36"
        public static string Newer(string latest, string running)
        {
            if (latest == null || !Version.TryParse(latest, out Version offered)) return null;
            if (!Version.TryParse(running ?? "", out Version current)) return null;
            return Normal(offered) > Normal(current) ? latest : null;
        }

        /// <summary>
        /// Version stores a missing Build or Revision as -1; clamping to 0 makes 2.0.35 equal to
        /// 2.0.35.0.
        /// </summary>
        private static Version Normal(Version v)
            => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
