/*
 * Runs a background loop that keeps a local list of blocked wristbands in step with the online
 * service. ApiWristbandThread wakes every 5 or 30 seconds and calls APIWristbandGet when no list
 * has been loaded yet or the last one is at least 5 minutes old. APIWristbandGet fetches the
 * pool's wristband JSON, and ParseJson rebuilds the local blocked-band table from the bands marked
 * BLOCKED. The static lastMessageUpdate and wristbandAPIDataReady fields connect the loop to the
 * fetch, and setting ApiWristbandReset stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public class ApiWristband
    {

        /// <summary>
        /// Setting this event ends ApiWristbandThread at its next wait; it is created unsignalled,
        /// so the loop runs until something sets it.
        /// </summary>
        public static ManualResetEvent ApiWristbandReset = new ManualResetEvent(false);
        /// <summary>
        /// Starts at process start and is renewed only after a non-empty reply. Until the first
        /// success, wristbandAPIDataReady is what forces a fetch.
        /// </summary>
        public static DateTime lastMessageUpdate = DateTime.Now;
        /// <summary>
        /// Once true it is never cleared here, so later failures keep the 30-second period.
        /// </summary>
        public static bool wristbandAPIDataReady = false;

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Blocking loop meant for its own thread; exceptions inside one pass are logged and the
        /// loop carries on.
        /// </summary>
        public static void ApiWristbandThread()
        {
            int period;
            // WaitOne returns true when the reset event is set, which ends the loop; on timeout it
            // returns false and the loop runs again.
            do
            {
                // Reset to 5 seconds on every pass, so the loop polls quickly until a list has
                // been loaded.
                period = 5000;
                try
                {
                    // Nothing is fetched unless the wristband API is enabled and either the serial
                    // port is open or the HID device is attached.
                    if (Properties.Settings.Default.useWristbandAPI && (ComPort.portOpen || MainForm.HIDAttachedState))
                    {
                        TimeSpan time = DateTime.Now.Subtract(lastMessageUpdate);
                        LogLevels.Trace(log, "Wristband Data was last update: " + ((int)time.TotalMinutes).ToString() + " mins");
                        // After a success the loop wakes every 30 seconds and refetches once 5
                        // minutes have passed, so refreshes happen roughly 5 to 5.5 minutes apart.
                        if (!wristbandAPIDataReady || time.TotalMinutes >= 5)
                        {
                            log.Info("Getting Wristband API Data");
                            APIWristbandGet();
                        }
                        if (wristbandAPIDataReady)
                        {
                            period = 30000;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Info("Exception with Wristband API data: " + ex);
                }
            }
            while (!ApiWristbandReset.WaitOne(period));
            log.Info("Closing thread");
        }

        /// <summary>
        /// Fetches the wristband list for this pool and passes a non-empty reply to ParseJson. HTTP
        /// failures are logged by status code, and other exceptions are logged in full. In every
        /// failure case the ready flag and timestamp stay unchanged.
        /// </summary>
        public static void APIWristbandGet()
        {
            try
            {
                // Returns before any network call while the dock needs signing in; the message is
                // logged at most once every 10 minutes.
                if (DockAuth.SignInNeeded)
                {
                    LogLevels.InfoEvery(log, "skipped wristband list sign-in", TimeSpan.FromMinutes(10), "Skipped getting the wristband list: the docking station needs signing in");
                    return;
                }
                string returnInfo = "";
                if (CommonFunctions.CheckDockAndInternetStatusIsOK())
                {
                    returnInfo = MelvizaHttp.GetString("https://api.melviza.example/v2/wristbands/wristbands/" + Properties.Settings.Default.pool_ID, true, MelvizaHttp.DefaultTimeout);
                    log.Info("apiWristband Response from server = " + returnInfo);
                    // An empty reply is not parsed, so the existing local table is left untouched.
                    if (returnInfo != "")
                    {
                        ParseJson(returnInfo);
                        wristbandAPIDataReady = true;
                        // The timestamp is renewed even if ParseJson logged an error, because
                        // ParseJson catches its own exceptions.
                        lastMessageUpdate = DateTime.Now;
                    }
                    else
                    {
                        log.Info("Blank apiWristband response from server");
                    }
                }
                else
                {
                    LogLevels.InfoEvery(log, "skipped apiWristband", TimeSpan.FromMinutes(10), "Skipped apiWristband: " + CommonFunctions.NotReadyReason());
                }
            }
            catch (HttpRequestException ex)
            {
                log.Info("A WebException has been caught when trying to look up apiWristband details");
                log.Info(ex.ToString());
                // StatusCode is set only when the failure came from a received HTTP response, not
                // from a connection or DNS error.
                if (ex.StatusCode.HasValue)
                {
                    log.Info("The server returned protocol error when trying to look up apiWristband details");
                    log.Info(((int)ex.StatusCode.Value).ToString() + " - " + ex.StatusCode.ToString());
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.BadRequest)
                    {
                        log.Info("POOL CANNOT BE FOUND");
                    }
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.ServiceUnavailable)
                    {
                        log.Info("SERVER IS DOWN/NOT AVAILABLE");
                    }
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.NotFound)
                    {
                        log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                    }
                    if (ex.StatusCode.Value == System.Net.HttpStatusCode.Unauthorized)
                    {
                        log.Info("ACCESS TOKEN ERROR");
                    }
                }
            }

            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the local blocked-band table with the bands in the reply whose wristbandState
        /// is BLOCKED. Each band is sent to DatabaseQueries.BlockBand, and UpdateBBTable runs once
        /// after all have been added.
        /// </summary>
        public static void ParseJson(string jsonMessage)
        {
            string wristbandSerial = "";
            string wristbandState = "";
            // These locals are declared outside the loop, so a band that lacks a serial or state
            // keeps the previous band's value; the warranty flag starts as true for every band.
            bool wristbandInWarranty = true;

            try
            {
                // The reply is parsed before the table is cleared. If it is not a JSON array, the
                // table is left as it was and UpdateBBTable is not called.
                JArray wristbands = JArray.Parse(jsonMessage);
                DatabaseQueries.ClearBlockedBandsTable();

                // The JSONPath filter selects top-level array elements whose wristbandState is
                // exactly "BLOCKED", so bands in any other state are never written.
                IEnumerable<JToken> blockedWristband = wristbands.SelectTokens("$.[?(@.wristbandState=='BLOCKED')]");
                foreach (JToken wb in blockedWristband)
                {
                    JObject wristband = JObject.Parse(wb.ToString());
                    wristbandInWarranty = true;
                    if (wristband.ContainsKey("wristbandId")) { _ = (string)wristband["wristbandId"]; };
                    if (wristband.ContainsKey("wristbandInWarranty")) { wristbandInWarranty = (bool)wristband["wristbandInWarranty"]; };
                    if (wristband.ContainsKey("wristbandSerial")) { wristbandSerial = (string)wristband["wristbandSerial"]; };
                    if (wristband.ContainsKey("wristbandState")) { wristbandState = (string)wristband["wristbandState"]; };
                    log.Info("Sending wristband " + wristbandSerial + " to be " + wristbandState);
                    DatabaseQueries.BlockBand(wristbandSerial, wristbandInWarranty);
                }
                // Runs once after all BlockBand calls, also when no band was blocked.
                DatabaseQueries.UpdateBBTable();
            }
            catch (Exception ex)
            {
                log.Info("JObject Exception " + ex);
            }
        }
    }
}
