/*
 * Tells the user what an update check they asked for did. The update program writes one line per
 * outcome to the update log, Logs/update.log: on Windows the update service's log in its shared
 * data folder, on Linux the melviza-update script's log under the app's data folder (the script
 * runs with the app's environment, so MELVIZA_DATA_DIR points it there too). LogLength takes the
 * log's length before the check starts; Start then follows the log from that position on a
 * background thread for a while, and each new line goes to the app log and onto the screen.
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
            DateTime until = DateTime.UtcNow + FollowFor;
            Thread thread = new Thread(() => Follow(LogFile, baseline, until)) { IsBackground = true, Name = "Update report" };
            thread.Start();
        }

        private static void Follow(string path, long position, DateTime until)
        {
            log.Info("Update report: following " + path + " from " + position);
            try
            {
                do
                {
                    foreach (string line in NewLines(path, ref position))
                    {
                        log.Info("Update: " + line);
                        MainForm.RequestUpdateInfoLabel(Stamp.Replace(line, ""), ShowMs);
                    }
                    Thread.Sleep(PollEvery);
                }
                while (DateTime.UtcNow < until);
            }
            catch (Exception ex) { log.Info("Update report stopped: " + ex.Message); }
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
