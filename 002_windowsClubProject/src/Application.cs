/*
 * Ends or restarts the program from core code on any thread. Exit tells the worker threads to
 * stop and raises Exiting, on which the app closes its main window. Restart also waits for the
 * threads that write data, asks the platform to start this program again with the same arguments
 * a few seconds later, and then raises Exiting. StartupPath is the folder of the program's files,
 * and ProductName the program's product name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public static class Application
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Application));

        // How long Restart waits for the data threads before it goes anyway
        private static readonly TimeSpan DataThreadsLimit = TimeSpan.FromSeconds(10);

        public static event Action Exiting;

        // The folder that holds the program (and the updater, VERSION stamp and update script)
        public static string StartupPath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        public static string ProductName =>
            (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";

        public static void Exit()
        {
            log.Info("Exit requested");
            // The data threads are foreground: once told to stop they finish their step and the
            // process ends after the main window closes.
            MainForm.CloseAllThreads();
            Exiting?.Invoke();
        }

        public static void Restart()
        {
            log.Info("Restart requested");
            MainForm.CloseAllThreads();
            MainForm.WaitForDataThreads(DataThreadsLimit);

            // Under "dotnet app.dll" the process is the dotnet host, so the dll goes first in the
            // arguments; GetCommandLineArgs()[0] is the app's dll either way.
            string[] commandLine = Environment.GetCommandLineArgs();
            string exe = Environment.ProcessPath;
            string[] args = commandLine.Skip(1).ToArray();
            if (Path.GetFileNameWithoutExtension(exe) == "dotnet") { args = commandLine; }
            PlatformServices.System.ScheduleRestart(exe, args);
            Exiting?.Invoke();
        }
    }
}
