/*
 * Readies the core before any window opens and keeps one copy of the program running. Initialize
 * creates the data folders under AppPaths.Root, sends log4net to the hourly file
 * Logs/dock_log.yyyy-MM-dd HH.log at the level LogLevels.Apply gives, and loads the settings.
 * AlreadyRunningInThisSession tells a start at sign-in that a copy already runs for this user.
 * CheckSingleInstance, run from the splash, kills any other copy so the one started last takes
 * over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public static class Startup
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Startup));

        // Runs before Avalonia starts, so nothing here touches the UI
        public static void Initialize()
        {
            // Reading Root resolves MELVIZA_DATA_DIR or the platform default; the folders must
            // exist before the log file is opened in Logs and before ClearLogsPostedOld looks.
            AppPaths.EnsureFolders();

            // One file per hour, "dock_log.2021-08-11 10.log" in local time: the name
            // LogfileUploader rebuilds. Old files are deleted by MainForm.ClearLogsPostedOld.
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = Path.Combine(AppPaths.Logs, "dock_log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = ".yyyy-MM-dd HH'.log'",
                StaticLogFileName = false,
                // The file is opened for each write, so a second copy starting while this one
                // runs can log too, and the current hour's file can be copied for upload
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            // The repository whose root level LogLevels.Apply sets
            BasicConfigurator.Configure(LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Startup).Assembly), appender);

            // The first read of Default loads settings.json; Program reads uiLanguage next
            LogLevels.Apply(Properties.Settings.Default.traceLogging);
            log.Info("Starting, data folder " + AppPaths.Root);
        }

        // A start at sign-in (--session-start) is not wanted when a copy already runs for this
        // user: on Windows in this session, on Linux any copy this user can see in /proc.
        public static bool AlreadyRunningInThisSession()
        {
            List<int> others = PlatformServices.System.FindOtherInstances();
            if (!OperatingSystem.IsWindows()) { return others.Count > 0; }

            int session = Process.GetCurrentProcess().SessionId;
            return others.Any(pid =>
            {
                // A copy that exits while being read is not running
                try { using (var process = Process.GetProcessById(pid)) { return process.SessionId == session; } }
                catch { return false; }
            });
        }

        // Runs on a worker thread while the splash shows. The copy started last takes over:
        // other copies are killed here (the health loop's call only reports them). A copy that
        // cannot be killed, another account's on a shared PC, keeps running beside this one.
        public static bool CheckSingleInstance()
        {
            SystemState.AnotherInstanceExists("STARTUP ", true);
            return true;
        }
    }
}
