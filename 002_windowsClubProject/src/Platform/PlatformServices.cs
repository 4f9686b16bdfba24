/*
 * Picks the platform's classes once, when first used: the Windows ones on Windows and the Linux
 * ones everywhere else, for the system queries, the dock boards and the updater. It also opens web
 * links (sign-in, help) with the platform's own opener, and tells the app when it did and whether
 * the browser was already running, so a full-screen kiosk window can make room for it.
 */
using System;
using System.IO;

namespace windowsClubProject.Platform
{
    public static class PlatformServices
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PlatformServices));

        // The property names the namespace System inside this class, so System types are written
        // without that prefix here.
        public static ISystemPlatform System { get; } = OperatingSystem.IsWindows() ? new WindowsSystem() : new LinuxSystem();

        public static IHidPlatform Hid { get; } = OperatingSystem.IsWindows() ? new WindowsHidPlatform() : new LinuxHidPlatform();

        public static IUpdater Updater { get; } = OperatingSystem.IsWindows() ? new WindowsUpdater() : new LinuxUpdater();

        // Sent as "platform" in the health report
        public static string Name => OperatingSystem.IsWindows() ? "Windows" : "Linux";

        /// <summary>
        /// UTC time of the last link opened; MinValue when none is open (the main window sets it
        /// back when it is activated again).
        /// </summary>
        public static DateTime BrowserOpenedAt { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Raised after a link is opened, with whether the browser was already running, so its
        /// new page may open in a window behind the app's.
        /// </summary>
        public static event Action<bool> BrowserOpened;

        // Opens the link in the desktop's web browser. Exceptions from the opener reach the caller.
        public static void OpenWebLink(string url)
        {
            bool alreadyRunning = BrowserRunning();
            // Only the address up to its path is logged: sign-in links carry their codes in the
            // query.
            string shown = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.GetLeftPart(UriPartial.Path) : url;
            log.Info("Opening " + shown + " in the web browser" + (alreadyRunning ? " (already running)" : ""));
            System.OpenWithDesktop(url);
            BrowserOpenedAt = DateTime.UtcNow;
            BrowserOpened?.Invoke(alreadyRunning);
        }

        /// <summary>
        /// Whether the desktop's web browser is running. On Linux the browser is the program that
        /// x-www-browser (the link LinuxSystem opens web links with) finally points to, and a
        /// process whose name matches it means it runs. Only the Linux kiosk window asks, so
        /// elsewhere this is false.
        /// </summary>
        public static bool BrowserRunning()
        {
            if (!OperatingSystem.IsLinux())
            {
                return false;
            }
            string browser = BrowserName();
            if (browser == null || !Directory.Exists("/proc"))
            {
                return false;
            }
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out _))
                {
                    continue;
                }
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "comm")).Trim() == browser)
                    {
                        return true;
                    }
                }
                catch { }   // exited underneath us
            }
            return false;
        }

        // e.g. /usr/bin/x-www-browser -> /etc/alternatives/x-www-browser -> /usr/lib/firefox-esr/firefox-esr
        // gives "firefox-esr"; null when there is no x-www-browser on the PATH
        private static string BrowserName()
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/local/bin:/usr/bin:/bin").Split(':'))
            {
                if (dir.Length == 0)
                {
                    continue;
                }
                string candidate = Path.Combine(dir, "x-www-browser");
                if (!File.Exists(candidate))
                {
                    continue;
                }
                string target = new FileInfo(candidate).ResolveLinkTarget(true)?.FullName ?? candidate;
                string name = Path.GetFileName(target);
                // The kernel keeps only the first 15 characters of a process name.
                return name.Length > 15 ? name.Substring(0, 15) : name;
            }
            return null;
        }
    }
}
