/*
 * Tells the user what an update check they asked for did. The update program writes one line per
 * outcome to the update log, Logs/update.log: on Windows the update service's log in its shared
 * data folder, on Linux the melviza-update script's log under the app's data folder (the script
 * runs with the app's environment, so MELVIZA_DATA_DIR points it there too). LogLength takes the
 * log's length before the check starts; Start then follows the log from that position on a
 * background thread for a while, and each new line goes to the app log and onto the screen. One
 * follower runs at a time: a check started while it runs extends it. Lines go onto the screen only
 * once what the click that asked for the check put there has had its time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BribeRo.Updates;

namespace windowsClubProject.Platform
{
    public static class UpdateReport
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UpdateReport));

        // The service takes a request within a minute; a download and an install take some
        // minutes more.
        private static readonly TimeSpan FollowFor = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);
        // How long each line stays in the info label
        private const int ShowMs = 30000;
        // The internet status text starts a check and shows its probes' result (up to 6 s) for 20 s
        private static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(30);

        private static readonly object followLock = new object();
        private static bool following;
        private static DateTime quietUntil, followUntil;

        // The service writes each line after a "yyyy-MM-dd HH:mm:ss " time stamp.
        private static readonly Regex Stamp = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ");

        public static string LogFile =>
            Path.Combine(OperatingSystem.IsWindows() ? WindowsUpdates.DataFolder : AppPaths.Root, "Logs", "update.log");

        /// <summary>The update log's length in bytes now; 0 while there is no log</summary>
        public static long LogLength()
        {
            try
            {
                FileInfo file = new FileInfo(LogFile);
                return file.Exists ? file.Length : 0;
            }
            catch { return 0; }
        }

        /// <summary>Reports the lines written to the update log after baseline, as they come</summary>
        public static void Start(long baseline)
        {
            lock (followLock)
            {
                quietUntil = DateTime.UtcNow + QuietFor;
                followUntil = DateTime.UtcNow + FollowFor;
                // the running follower reads on from where it is, past this baseline
                if (following) return;
                following = true;
            }
            Thread thread = new Thread(() => Follow(LogFile, baseline)) { IsBackground = true, Name = "Update report" };
            thread.Start();
        }

        private static void Follow(string path, long position)
        {
            log.Info("Update report: following " + path + " from " + position);
            List<string> held = new List<string>();
            try
            {
                while (true)
                {
                    foreach (string line in NewLines(path, ref position))
                    {
                        log.Info("Update: " + line);
                        held.Add(Stamp.Replace(line, ""));
                    }
                    if (DateTime.UtcNow >= quietUntil)
                    {
                        foreach (string line in held) MainForm.RequestUpdateInfoLabel(line, ShowMs);
                        held.Clear();
                    }
                    lock (followLock)
                        if (DateTime.UtcNow >= followUntil && held.Count == 0) { following = false; return; }
                    Thread.Sleep(PollEvery);
                }
            }
            catch (Exception ex)
            {
                log.Info("Update report stopped: " + ex.Message);
                lock (followLock) following = false;
            }
        }

        /// <summary>
        /// The complete lines written to the file after position, which moves past them; a line
        /// still being written waits for the next call. A log shorter than position has been
        /// started afresh and is read from its beginning.
        /// </summary>
        /// @example file "a\nb\nc" from 0 gives ["a", "b"] and position 4
        public static List<string> NewLines(string path, ref long position)
        {
            List<string> lines = new List<string>();
            if (!File.Exists(path))
            {
                return lines;
            }
            byte[] added;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < position)
                {
                    position = 0;
                }
                stream.Seek(position, SeekOrigin.Begin);
                added = new byte[stream.Length - position];
                int read = 0;
                while (read < added.Length)
                {
                    int n = stream.Read(added, read, added.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                Array.Resize(ref added, read);
            }
            int end = Array.LastIndexOf(added, (byte)'\n');
            if (end < 0)
            {
                return lines;
            }
            position += end + 1;
            foreach (string line in Encoding.UTF8.GetString(added, 0, end).Split('\n'))
            {
                string text = line.TrimEnd('\r');
                if (text.Trim().Length > 0)
                {
                    lines.Add(text);
                }
            }
            return lines;
        }
    }
}
