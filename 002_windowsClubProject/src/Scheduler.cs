/*
 * Every ten seconds, reads today's sessions from week_schedule.json and sets the current pool
 * length from whichever session is running now. Each pass builds a fresh table from the weekday's
 * entry and checks each row against the current minute. When a session is running, differs from
 * the current length, and overrideSchedule is false, it updates the setting and shows a label. Any
 * error in a pass is logged and the next pass tries again.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using log4net;
using static windowsClubProject.CommonFunctions;
using static windowsClubProject.MainForm;

namespace windowsClubProject
{
    public class Scheduler
    {
        /// <summary>
        /// Setting this event ends the ten-second loop.
        /// </summary>
        public static ManualResetEvent SchedulerReset = new ManualResetEvent(false);
        /// <summary>
        /// While true, running sessions never change currentLength.
        /// </summary>
        public static bool overrideSchedule = false;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void SchedulerThread()
        {
            do {
                try{
                    // The table is rebuilt on every pass, so edits to the file take effect within
                    // ten seconds.
                    string jsonpath = AppPaths.Root + "/week_schedule.json";
                // Initialize a datatable for today
                    DataTable dataTable = new DataTable("Today");
                    dataTable.Columns.Add("Session Start", typeof(string)).DefaultValue = "00:00";
                    dataTable.Columns.Add("Session End", typeof(string)).DefaultValue = "00:00";
                    dataTable.Columns.Add("Pool Size", typeof(string)).DefaultValue = "25";
                // Should the scheduler be enabled
                    if (Properties.Settings.Default.enableScheduler){      // Scheduler
                        // The weekday name, such as "Monday", must match a top-level key in the
                        // JSON. If it is missing, the foreach throws, the error is logged, and the
                        // pass is retried.
                        string today = DateTime.Now.DayOfWeek.ToString();
                        if (File.Exists(jsonpath)){
                            // Import the json file into a datatable
                            JObject jobject = JObject.Parse(File.ReadAllText(jsonpath));
                            foreach (JToken jresult in jobject[today]){
                                DataRow dataRow = dataTable.NewRow();
                                dataRow["Session Start"] = jresult["Session Start"].ToString();
                                dataRow["Session End"] = jresult["Session End"].ToString();
                                dataRow["Pool size"] = jresult["Pool Size"].ToString();
                                dataTable.Rows.Add(dataRow);
                            }
                            // Loop through the datatable row contents
                            foreach (DataRow dr in dataTable.Rows){
                                // Rows are checked in file order, so when sessions overlap, the
                                // last matching row sets the final length.
                                CheckTimes(dr);
                            }
                        } else {
                            log.Info("The Scheduler is enabled but could not find the WeekSchedule file");
                        }
                    }
                }catch (Exception ex){
                    log.Info("Error running schedule update" + ex);
                }
            } while (!SchedulerReset.WaitOne(10000));
            log.Info($@"Closing thread");
        }

        private static void CheckTimes(DataRow row)
        {
            // Formatting as "HH:mm" drops the seconds, so times compare at whole-minute precision
            // on a 24-hour clock.
            string currentTime = DateTime.Now.ToString("HH:mm");
            string startTime = "";
            string endTime = "";
            string poolSize = "";
            string status = "";
            startTime = row["Session Start"].ToString();
            endTime = row["Session End"].ToString();
            poolSize = row["Pool Size"].ToString();
            TimeSpan startTimeSpan = TimeSpan.Parse(startTime);
            TimeSpan endTimeSpan = TimeSpan.Parse(endTime);
            TimeSpan now = TimeSpan.Parse(currentTime);
            // Both comparisons are strict. For a 09:00–10:00 session, the length is set from 09:01
            // to 09:59, but not at 09:00 or 10:00.
            if (now.CompareTo(startTimeSpan) == 1){
                if (now.CompareTo(endTimeSpan) == -1){
                    // double.Parse uses the current culture. The length is only written when it
                    // differs, so a running session does not rewrite it on every pass.
                    if (Properties.Settings.Default.currentLength != double.Parse(poolSize) & !overrideSchedule){
                        status = " Update Pool Size to: " + poolSize;
                        Properties.Settings.Default.currentLength = double.Parse(poolSize);
                        Tuple<double, string> poolValue = checkUnits();
                        RequestUpdateInfoLabel(ResxFiles.GlobalStrings.PoolSizeUpdatedText + poolValue.Item1.ToString() + poolValue.Item2, 5000);
                    } else {
                        status = " Pool size is already correct or overrideSchedule is " + overrideSchedule.ToString();
                    }
                } else {
                    status = " Time now was after the start time but also after the end time. No change";
                }
            } else {
                status = "Time now is before the start time. No change.";
            }
            // The status text is passed together with the session times, so each row and status
            // pair gets its own InfoOnChange value.
            LogLevels.InfoOnChange(log, "scheduler", startTime + "|" + endTime + "|" + status,
                "Time now is: " + currentTime + " Start: " + startTime + " End: " + endTime + " status: " + status);
        }
    }
}
