/*
 * Runs the dock's health loop on its own thread. Every 5 seconds it samples CPU, free RAM and free
 * disk into the public static fields, pauses or resumes downloads on low disk, and calls
 * ComPort.Watchdog. Once a minute the same pass also measures the application folder and runs the
 * housekeeping checks: trace expiry, log upload, patch and update checks, Windows update, remote
 * access, duplicate instances and log size. The disk pause is shared state with DownloadManager,
 * ComPort and MainForm.hardDriveLow. The loop ends when CheckSystemReset is set, or on the first
 * exception, which is logged.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using windowsClubProject.Platform;
using windowsClubProject.Posts;
using log4net;

namespace windowsClubProject
{
    public class SystemState
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static System.Threading.ManualResetEvent CheckSystemReset = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Taken when the class is first initialised and only logged here.
        /// </summary>
        public static DateTime systemStartTime = DateTime.UtcNow;
        public static float ramValue = 0;
        public static float cpuValue = 0;
        public static long freeSpaceInMb = 0;

        /// <summary>
        /// In MB, refreshed once a minute from GetMyDirectorySize.
        /// </summary>
        public static long melvizaFolderSize = 0;
        public static int myWinProcessID = 0;

        // The folder walk and the housekeeping checks run once a minute.
        private static readonly TimeSpan slowCheckInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// MinValue makes the very first pass run the slow checks straight away.
        /// </summary>
        private static DateTime lastSlowCheck = DateTime.MinValue;
        /// <summary>
        /// Seconds timestamp of the latest pass that saw low disk. The 10-minute cool-down is
        /// counted from this value.
        /// </summary>
        private static long lowDiskTime;

        public static void CheckSystemPerformance()
        {
            try
            {
                // The result of this first call is discarded; only readings taken inside the loop
                // are stored.
                Platform.PlatformServices.System.CpuPercent();

                do
                {
                    cpuValue = Platform.PlatformServices.System.CpuPercent();
                    ramValue = Platform.PlatformServices.System.AvailableRamMb();

                    DriveInfo drive = new DriveInfo(AppPaths.Root);
                    // Converts bytes to whole MB, truncating: 52,428,799 bytes gives 49.
                    freeSpaceInMb = drive.AvailableFreeSpace / 1024 / 1024;

                    // Time in seconds - the HD warning's 10-minute cool-down
                    long seconds = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;

                    // The same flag gates the later housekeeping block, so both parts run on the
                    // same pass.
                    bool slowCheckDue = DateTime.UtcNow - lastSlowCheck >= slowCheckInterval;
                    if (slowCheckDue)
                    {
                        lastSlowCheck = DateTime.UtcNow;

                        // Convert.ToInt64 rounds the float to the nearest whole MB, so 12.6 is
                        // stored as 13.
                        melvizaFolderSize = Convert.ToInt64(GetMyDirectorySize());
                        LogLevels.Trace(log, "MELVIZA Directory Size " + melvizaFolderSize.ToString() + " MB");
                    }

                    // Below 50 MB the alert is posted only on the change into the low state. The
                    // pause values and the timestamp are refreshed on every pass while space stays
                    // low.
                    if (freeSpaceInMb < 50)
                    {
                        if (!MainForm.hardDriveLow) { slackPost.SendMessageToSlack("Hard disc < 50MB ", false, "dock_software_alerts"); }
                        MainForm.hardDriveLow = true;
                        DownloadManager.HIDPauseDownload = long.MaxValue;
                        ComPort.activeBandPauseDownloadCount = short.MaxValue; // Pause band downloads
                        lowDiskTime = System.DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
                        log.Debug("Hard drive space too low, downloads paused and warning displayed");

                    }
                    else
                    {
                        // Resuming needs more than 200 MB free and more than 600 seconds since the
                        // last low reading; between 50 and 200 MB nothing changes. For example,
                        // low at second 1000 and 250 MB free at second 1400 keeps the pause, and
                        // at second 1601 it lifts.
                        if ((freeSpaceInMb > 200) && MainForm.hardDriveLow)
                        {
                            if (seconds > (lowDiskTime + 600))
                            {
                                MainForm.hardDriveLow = false;
                                DownloadManager.HIDPauseDownload = 0;
                                ComPort.activeBandPauseDownloadCount = 0;
                                log.Debug("Hard drive space now ok, downloads unpaused and warning removed");
                            }
                            else
                            {
                                log.Debug("Hard drive space now ok, but less than 10mins since HD warning triggered");
                            }                           
                        }
                    }

                    LogLevels.InfoEvery(log, "system state", TimeSpan.FromMinutes(1),
                        "CPU = " + cpuValue.ToString("0") + "% | RAM = " + ramValue.ToString("0") +
                        "MB  | HDD = " + freeSpaceInMb.ToString() + "MB");
                    LogLevels.Trace(log, "Start UTC time = " + systemStartTime.ToString());

                    if (slowCheckDue)
                    {
                        LogLevels.CheckTraceExpiry();

                        DailyLogUpload.Check();
                        PatchCheck.Check();
                        UpdateRestart.Check();
                        UpdateNotice.Check();
                        // Tells WindowsUpdateState whether a HID download or a band download is in
                        // progress.
                        WindowsUpdateState.Check(DownloadManager.currentlyDownloading || ComPort.currentDownloadingBand != 0);
                        RemoteAccess.Check();
                        // Report-only: other instances are logged, never killed, here.
                        AnotherInstanceExists("HEALTH ", false);
                        MonitorLog();
                    }

                    // Runs every 5 seconds, whatever the state of the slow-check timer.
                    ComPort.Watchdog();

                } while (!CheckSystemReset.WaitOne(5000));
                log.Info("Closing thread");
            }
            catch (Exception e)
            {
                // Any exception ends the loop, so monitoring stops for the rest of the run.
                log.Info("Error getting system state information" + e);
            }
        }

        /// <summary>
        /// Returns true if FindOtherInstances reports any process, and with kill false it only logs
        /// them. A failed kill is logged and the next process is still tried. A failure while
        /// listing posts an alert naming the OS and infoText.
        /// </summary>
        public static bool AnotherInstanceExists(string infoText, bool kill) // Kill any instance/s of Winclub that is not currently running and name info text for easy debug
        {
            bool result = false;
            myWinProcessID = System.Environment.ProcessId;
            if (kill) { log.Info(infoText + "My process ID " + myWinProcessID.ToString()); }
            else { LogLevels.Trace(log, infoText + "My process ID " + myWinProcessID.ToString()); }

            try
            {
                foreach (var pid in PlatformServices.System.FindOtherInstances())
                {
                    log.Info($"Process ID: {pid}, Owner: {System.Environment.UserName}");
                    result = true;
                    if (kill)
                    {
                        try
                        {
                            Process.GetProcessById(pid).Kill();
                            log.Info($"Process with ID {pid} killed.");
                        }
                        catch (Exception ex)
                        {
                            log.Info("Error killing process: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                slackPost.SendMessageToSlack("ERROR - Process access denied possible multiple instances of " +
                    (OperatingSystem.IsWindows() ? "win" : "linux") + " SW detected - " + infoText, false, "dock_software_alerts");
                log.Info("Error with processes " + e);
            }
            return result;
        }

        /// <summary>
        /// The health loop calls this once a minute, so an alert repeats every minute while the
        /// newest file stays above 5,300,000 bytes. An empty log folder returns without checking.
        /// </summary>
        public static void MonitorLog()
        {
            // Find the newest log file in the log directory
            var di = new DirectoryInfo(AppPaths.Logs);
            var latest = di.GetFiles().OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
            if (latest == null) { return; }
            long currentSize = latest.Length;

            if (currentSize > 5_300_000) { slackPost.SendMessageToSlack("Log file too large, check for issues", false, "dock_software_alerts"); };
            LogLevels.Trace(log, "Latest log size " + currentSize.ToString());
        }

        public struct ComPortInfo
        {
            public string portDeviceName;
            public string VID;
            public string PID;
        }

        /// <summary>
        /// Logs each USB serial device and posts one message that lists all of them under a fixed
        /// header line. The returned entries carry their "Device:", "VID:" and "PID:" labels inside
        /// the strings.
        /// </summary>
        public static List<ComPortInfo> GetPortInfo()
        {
            List<ComPortInfo> comPortInfo = new List<ComPortInfo>();

            string slacktext = "Honeywell Voyager 1400g VID: 0C2E | PID: 0B8A" + Environment.NewLine + Environment.NewLine;

            log.Info("Get Port Info");

            foreach (var port in PlatformServices.System.GetUsbSerialInfo())
            {
                log.Info("Device: " + port.Port + " " + port.Product);
                log.Info("VID: " + port.VID);
                log.Info("PID: " + port.PID);
                slacktext = slacktext + port.Port + " " + port.Product + " " + port.VID + " " + port.PID + Environment.NewLine;
                comPortInfo.Add(new ComPortInfo { portDeviceName = "Device: " + port.Port + " " + port.Product, VID = "VID: " + port.VID, PID = "PID: " + port.PID });
            }
            slackPost.SendMessageToSlack(slacktext, true, "dock_software_alerts");

            return comPortInfo;
        }

        /// <summary>
        /// Sums every file under AppPaths.Root and returns MB as a float, so 3,145,728 bytes gives
        /// 3.0. Files that fail to stat are skipped. An error while listing the tree propagates to
        /// the caller.
        /// </summary>
        public static float GetMyDirectorySize()
        {
            long directorySize = 0;

            var files = Directory.GetFiles(AppPaths.Root, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                try
                {
                    var fi = new FileInfo(file);
                    directorySize += fi.Length;
                }
                catch { }
            }

            float size = directorySize;
            size = size / 1024 / 1024;

            return size;
        }
    }
}
