/*
 * Runs the platform updater in silent mode from its own thread. It checks every 30 minutes and
 * acts only when the local hour is 23 or 0, until updaterReset is set.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public class updater
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static ManualResetEvent updaterReset = new ManualResetEvent(false);
        public static bool checkForUpdates = true;

        public static void updaterThread()
        {
            try
            {
                int sleepTime = 0;
                do
                {
                    sleepTime = 1000 * 60 * 30;// Every 30 minutes

                    // Only run the updater between 11pm and 1am.
                    if (DateTime.Now.Hour < 23 && DateTime.Now.Hour >= 1)
                    {
                        // continue jumps to the while condition, so a skipped pass still waits the
                        // full 30 minutes. At 22:50 nothing runs; at 23:20 the updater runs.
                        continue;
                    }

                    // A failed run is logged and the loop goes on, so the next pass checks again.
                    try
                    {
                        PlatformServices.Updater.Run("silent");
                    }
                    catch (Exception e)
                    {
                        log.Info("Error running updater.exe" + e);
                    }


                } while (!updaterReset.WaitOne(sleepTime));
                log.Info("Closing thread");
            }
            catch (Exception e)
            {
                log.Info("Error running updater.exe" + e);
            }
        }
    }
}
