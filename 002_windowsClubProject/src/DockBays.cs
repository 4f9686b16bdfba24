/*
 * Runs a polling loop that keeps the dock's charging bays in the requested state and sets the flag
 * for the no-band message. While a dock is present, it compares bit 0 of ComPort.bayState with
 * baysOn once a second. At most once per 4000 ms it queues an on (2) or off (1) request in
 * ComPort.bayCommand.
 */
using log4net;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Web;
using windowsClubProject;
using windowsClubProject.Properties;

namespace windowsClubProject
{
    public static class DockBays
    {
        public static ManualResetEvent DockBaysReset = new ManualResetEvent(false);

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DockBays));

        public static bool baysOn = true;

        const long BayCommandInterval = 4000;

        static long bayCommandTimer = 0;

        /// <summary>
        /// WaitOne(1000) both paces the loop and ends it: it returns true once DockBaysReset is
        /// set, so shutdown takes at most a second.
        /// </summary>
        public static void DockBaysThread()
        {
            do
            {
                long tickNow = Environment.TickCount64;

                if (ComPort.dockType != ComPort.DOCKTYPE_NONE)
                {

                    bool bayStatus = CommonFunctions.GetBit(ComPort.bayState, 0);

                    LogLevels.InfoOnChange(log, "dock bays", String.Join("|", bayStatus, baysOn), String.Format("BAYS - Bays_On_Live:{0} Bays_On_req:{1}",
                    bayStatus, baysOn));


                    // The timer is reset even when no command is queued, so a new mismatch can
                    // wait up to 4 s. With the timer at 5000 ms, a tick at 8000 fails (5000 < 4000
                    // is false) and the first tick past 9000 passes.
                    if (bayCommandTimer < tickNow - BayCommandInterval)
                    {
                        if (!bayStatus & baysOn)
                        {
                            log.Info("Try and turn bays on");
                            ComPort.bayCommand = 2;
                        }
                        else if (bayStatus & !baysOn)
                        {
                            log.Info("Try and turn bays off");
                            ComPort.bayCommand = 1;
                        }
                        bayCommandTimer = tickNow;


                    }


                    MainForm.showNoBandMessage = DockStatus.bandCount == 0 && DockStatus.dockVoltage > 8 && bayStatus && baysOn ? true : false;

                }


            } while (!DockBaysReset.WaitOne(1000));

            log.Info("Closing thread");



        }

    }
}
