/*
 * Keeps two pieces of server data current for the dock. ApiActiveWristbandThread polls every 5 s,
 * and in MK4 mode with the dock and internet ready it fetches the pool's active wristbands. It
 * fetches when none have been fetched yet or the last successful fetch is 10 minutes old, and it
 * writes the reply to active_wristbands.json. ApiCommand fetches any pending admin command for
 * this dock. It keys the request by the HID dock's peer address or the COM dock's serial, and it
 * passes the command and requestor name to Commands.ProcessCommand.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using windowsClubProject;

namespace windowsClubProject;

// This class gets the pool's active wristbands from the API and saves them to a JSON file
public class ApiActiveWristband
{
    /// <summary>
    /// Setting this event ends the polling thread at its next wait.
    /// </summary>
    public static ManualResetEvent ApiActiveWristbandReset = new(false);

    /// <summary>
    /// Updated only after a non-empty reply, so failed or blank fetches keep the 10-minute check
    /// due.
    /// </summary>
    public static DateTime lastMessageUpdate = DateTime.Now;

    public static bool activeWristbandAPIDataReady = false;

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public static void ApiActiveWristbandThread()
    {
        int delay;

        do
        {
            // Reset on every pass. In MK4 mode a pass waits twice, inside the branch and in the
            // loop condition, so checks come about 10 s apart; other passes wait about 5 s.
            delay = 5000;
            try
            {
                Platform.ActiveBandImport.RunOnceOnNewInstall();
                if (Properties.Settings.Default.dockLegacyMode == "MK4" && CommonFunctions.CheckDockAndInternetStatusIsOK())
                {

                    TimeSpan timeSpan = DateTime.Now.Subtract(lastMessageUpdate);
                    LogLevels.Trace(log, "Active Wristband Data was last update: " + timeSpan.TotalMinutes);
                    // For example, a last update 12 minutes ago triggers a fetch, while 4 minutes
                    // ago skips one unless no data is ready yet.
                    if (!activeWristbandAPIDataReady || timeSpan.TotalMinutes >= 10)
                    {
                        log.Info("Getting Active Wristband API Data");
                        ApiActiveWristbandGET();
                    }

                    ApiActiveWristbandReset.WaitOne(delay);
                }
            }
            catch (Exception ex)
            {
                log.Info("Exception with Active Wristband API data: " + ex);
            }
        }
        while (!ApiActiveWristbandReset.WaitOne(delay));

        log.Info("Closing thread");
    }

    public static void ApiActiveWristbandGET()
    {
        try
        {
            // Signing in comes first. While it is needed the fetch is skipped, and InfoEvery is
            // given a 10-minute interval for the message.
            if (Platform.DockAuth.SignInNeeded)
            {
                LogLevels.InfoEvery(log, "skipped active wristbands sign-in", TimeSpan.FromMinutes(10),
                    "Skipped getting the active wristbands: the docking station needs signing in");
                return;
            }

            string strResp = "";

            // Checked again here rather than relying on the thread's check, because this public
            // method can be called on its own.
            if (CommonFunctions.CheckDockAndInternetStatusIsOK())
            {

                strResp = MelvizaHttp.GetString("https://api.melviza.com/v2/dockActiveBand/pool/" + Properties.Settings.Default.pool_ID, withToken: true, MelvizaHttp.DefaultTimeout);
                // The reply is logged through LogSafe.JsonCard with the userCardId field name
                // rather than raw.
                log.Info("Response from server = " + LogSafe.JsonCard(strResp, "userCardId"));
                // A blank reply leaves the ready flag and timestamp unchanged, so the next pass
                // fetches again.
                if (strResp != "")
                {
                    // ParseJson catches its own errors, so the ready flag and timestamp are set
                    // even if the file write failed.
                    ParseJson(strResp);
                    activeWristbandAPIDataReady = true;
                    lastMessageUpdate = DateTime.Now;
                }
                else
                {
                    log.Info("Blank ApiActiveWristbandGET response from server");
                }
            }
            else
            {
                LogLevels.InfoEvery(log, "skipped ApiActiveWristbandGET", TimeSpan.FromMinutes(10),
                    "Skipped ApiActiveWristbandGET: " + CommonFunctions.NotReadyReason());
            }
        }
        catch (HttpRequestException ex)
        {
            log.Info("A WebException has been caught when trying to look up ApiActiveWristbandGET details");
            log.Info(ex.ToString());
            // StatusCode is null when no HTTP response was received, such as on a connection
            // failure, so only server replies get the status breakdown.
            if (ex.StatusCode != null)
            {
                log.Info("The server returned protocol error when trying to look up ApiActiveWristbandGET details");
                log.Info(((int)ex.StatusCode) + " - " + ex.StatusCode.ToString());

                if (ex.StatusCode == HttpStatusCode.BadRequest)
                {
                    log.Info("POOL CANNOT BE FOUND");
                }

                if (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    log.Info("SERVER IS DOWN/NOT AVAILABLE");
                }

                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                }

                if (ex.StatusCode == HttpStatusCode.Unauthorized)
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

    public static void ParseJson(string jsonMessage)
    {
        try
        {
            log.Info("Creating active_wristbands JSON");
            string activeWristbandsJsonFile = AppPaths.Root + "/active_wristbands.json";
            // Writing a temporary file and then moving it over the target replaces the file in one
            // step, so it is never read half-written.
            File.WriteAllText(activeWristbandsJsonFile + ".tmp", jsonMessage);
            File.Move(activeWristbandsJsonFile + ".tmp", activeWristbandsJsonFile, overwrite: true);
        }
        catch (Exception ex)
        {
            log.Info("Error creating active_wristbands JSON: " + ex);
        }
    }
}

// This class manages the dock Command API and activates commands from the API
public class ApiCommand
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public static void ApiCommandGET()
    {
        // Only HttpRequestException is caught here; other exceptions pass to the caller, although
        // ParseJson catches its own.
        try
        {
            string strResp = "";

            // Needs the internet test to have passed and either the COM port open or the HID dock
            // attached.
            if (InternetTest.internetResult & (ComPort.portOpen | MainForm.HIDAttachedState))
            {
                // An HID dock is identified by its 6-byte peer address as a hyphenated hex string,
                // and a COM dock by its serial number.
                if (MainForm.HIDAttachedState)
                {
                    strResp = MelvizaHttp.GetString("https://api.melviza.com/v2/dockCommand/" + BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6), withToken: true, MelvizaHttp.DefaultTimeout);
                }
                else
                {
                    strResp = MelvizaHttp.GetString("https://api.melviza.com/v2/dockCommand/" + DockStatus.serial, withToken: true, MelvizaHttp.DefaultTimeout);
                }

                log.Info("Response from server = " + strResp);
                if (strResp != "")
                {
                    ParseJson(strResp);
                }
                else
                {
                    log.Info("Blank command GET response from server");
                }
            }
            else
            {
                LogLevels.InfoEvery(log, "skipped Command API get", TimeSpan.FromMinutes(10),
                    "Skipped Command API get: " + CommonFunctions.NotReadyReason());
            }
        }
        catch (HttpRequestException ex)
        {
            log.Info("A WebException has been caught when trying to look up dockCommand API details");
            log.Info(ex.ToString());
            if (ex.StatusCode != null)
            {
                log.Info("The server returned protocol error when trying to look up dockCommand API details");
                log.Info(((int)ex.StatusCode) + " - " + ex.StatusCode.ToString());

                if (ex.StatusCode == HttpStatusCode.NoContent)
                {
                    log.Info("NO DOCK COMMANDS TO RETURN");
                }

                if (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    log.Info("SERVER IS DOWN/NOT AVAILABLE");
                }

                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                }

                if (ex.StatusCode == HttpStatusCode.Unauthorized)
                {
                    log.Info("ACCESS TOKEN ERROR");
                }
            }
        }
    }

    /// <summary>
    /// Reads the command and the requestor name, each defaulting to an empty string when its key is
    /// absent, and always forwards both to Commands.ProcessCommand. If the JSON does not parse, the
    /// error is logged and no command is processed.
    /// </summary>
    public static void ParseJson(string jsonMessage)
    {
        string adminCommand = "";
        string reportingAdmin = "";
        try
        {
            var adminAPIResponse = JObject.Parse(jsonMessage);

            if (adminAPIResponse.ContainsKey("adminRequestAgeMinutes"))
            {
                _ = (string)adminAPIResponse["adminRequestAgeMinutes"];
            }

            if (adminAPIResponse.ContainsKey("adminRequestorName"))
            {
                reportingAdmin = (string)adminAPIResponse["adminRequestorName"];
            }

            if (adminAPIResponse.ContainsKey("command"))
            {
                adminCommand = (string)adminAPIResponse["command"];
            }

            Commands.ProcessCommand(adminCommand, reportingAdmin);
        }
        catch (Exception ex)
        {
            log.Info("JObject Exception " + ex);
        }
    }
}
