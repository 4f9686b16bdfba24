/*
 * Once a day, decides whether yesterday's logs are due and, if so, copies them to the upload
 * folder and raises LogfileUploader's flag. Check reads the switch, the last day sent and whether
 * an upload is still pending, and asks Due. If a day is due, Check calls Queue and records that
 * day in the settings.
 */
using System;
using System.IO;
using log4net;

namespace windowsClubProject.Platform
{
    // The daily log pull: while it is turned on, yesterday's daily logs are queued for upload once a
    // day, from 07:00 on the dock's clock.
    public static class DailyLogUpload
    {
        public const string Requester = "Daily";

        public static readonly TimeSpan SendFrom = TimeSpan.FromHours(7);

        private static readonly ILog log = LogManager.GetLogger(typeof(DailyLogUpload));

        public static void Check()
        {
            // Uses the dock's local clock, so the 07:00 start follows local time.
            Check(DateTime.Now, AppPaths.Logs);
        }

        // The day whose logs are due, or null when nothing is due.
        public static DateTime? Due(DateTime now, bool enabled, DateTime lastSent, bool uploadBusy)
        {
            // While an earlier upload is still pending (postLogData true), the daily pull waits
            // until it clears.
            if (!enabled || uploadBusy || now.TimeOfDay < SendFrom)
            {
                return null;
            }
            DateTime yesterday = now.Date.AddDays(-1);
            // Example: at 08:00 with logs last sent two days back, yesterday is due, and once
            // yesterday is recorded nothing is due until 07:00 the next day. After days with no
            // check, only yesterday is sent, never the days missed. An unset DateTime.MinValue
            // always counts as older.
            return lastSent.Date >= yesterday ? (DateTime?)null : yesterday;
        }

        internal static void Check(DateTime now, string logsFolder)
        {
            var settings = Properties.Settings.Default;
            var due = Due(now, settings.dailyLogUpload, settings.dailyLogUploadLast, LogfileUploader.postLogData);
            if (!due.HasValue)
            {
                return;
            }
            Queue(due.Value, logsFolder);
            // The day is recorded even when Queue found no files or caught an error, so each day
            // is tried once.
            settings.dailyLogUploadLast = due.Value;
            settings.Save();
        }

        // Copies the day's logs into the UploadLogs folder and asks for the next upload.
        static void Queue(DateTime day, string logsFolder)
        {
            try
            {
                // Files are picked by day of month as two digits, so the 5th gives "05".
                var logs = LogfileUploader.LogFilesFor(logsFolder, day.Day.ToString("00"), null);
                log.Info("Daily log upload: sending the " + logs.Count + " log files from " + day.ToString("yyyy-MM-dd"));
                if (logs.Count == 0)
                {
                    return;
                }
                foreach (var name in logs)
                {
                    CommonFunctions.CopyFile(Path.Combine(logsFolder, name), Path.Combine(logsFolder, "UploadLogs", name));
                }
                // The requester and the flag are set only after every file has been copied. A copy
                // error skips them, so nothing is queued that day.
                LogfileUploader.adminRequestor = Requester;
                LogfileUploader.postLogData = true;
            }
            catch (Exception ex)
            {
                log.Info("Daily log upload: couldn't queue the logs from " + day.ToString("yyyy-MM-dd") + ": " + ex.Message);
            }
        }

        // The on/off switch for the daily log pull, saved to the settings file.
        public static void Set(bool on)
        {
            var settings = Properties.Settings.Default;
            settings.dailyLogUpload = on;
            settings.Save();
            CommonFunctions.updatePoolSettingsJson();
            log.Info("Daily log upload " + (on ? "on: yesterday's logs are sent each day from 07:00" : "off"));
        }

        // One-line description of the setting.
        public static string StatusText()
        {
            var settings = Properties.Settings.Default;
            // DateTime.MinValue, the unset value, reads as none sent yet.
            string last = settings.dailyLogUploadLast == DateTime.MinValue ? "none sent yet" : "last sent: the logs from " + settings.dailyLogUploadLast.ToString("dd/MM/yyyy");
            if (!settings.dailyLogUpload)
            {
                return "Daily log upload is off";
            }
            return "Daily log upload is on: yesterday's logs are sent to MELVIZA each day from 07:00 (" + last + ")";
        }
    }
}
