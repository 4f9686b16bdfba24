/*
 * Runs a loop that posts a JSON health report to a remote endpoint while the dock and internet
 * checks pass, then acts on the reply. HealthPostThread decides each second whether a post is due
 * and calls NewHealthPost. NewHealthPost builds the body through BuildJson and ComposeErrorText,
 * sends it with a three second limit, and passes a 201 reply to ParseJson, which may start a
 * command fetch. Other code replaces the wristband, active band and lane display lists through the
 * Update methods, and BuildJson reads them. The static fields lastMessageUpdate and
 * sendNewHealthPost decide when the next post goes out. errorLevel is recomputed every time the
 * error text is built.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Collections.Generic;
using System.Linq;


using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using windowsClubProject.Properties;
using Timer = System.Timers.Timer;
using System.Net.NetworkInformation;
using System.Resources;
using System.Xml.Linq;

namespace windowsClubProject
{
    /// <summary>
    /// Holds only static members, so all timing and report state is shared by every caller in the
    /// process.
    /// </summary>
    public class ApiHealthPost
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Signalling this event ends HealthPostThread after its current pass. While it is unset,
        /// WaitOne simply times out after each delay and the loop runs again. It starts
        /// unsignalled.
        /// </summary>
        public static ManualResetEvent HttpPostReset = new ManualResetEvent(false);

        /// <summary>
        /// BSD, LDSD and ActiveBSD hold the latest snapshots. The Update methods replace the list
        /// reference and never edit the list in place, and BuildJson enumerates whichever list a
        /// field points to when the report is built.
        /// </summary>
        public static List<BandData> BSD = new List<BandData>();
        public static List<LaneDisplayData> LDSD = new List<LaneDisplayData>();
        public static List<ActiveBandData> ActiveBSD = new List<ActiveBandData>();

        /// <summary>
        /// Each of the three Update methods overwrites this with the timestamp passed alongside its
        /// list, so it reflects the most recent update of any kind.
        /// </summary>
        public static long ArrayTimeNowMilli = 0;


        /// <summary>
        /// Blocking loop meant to own a thread. It returns only once HttpPostReset is signalled,
        /// and an exception in one pass is logged without stopping the loop.
        /// </summary>
        public static void HealthPostThread()
        {

            int repeatDelay;

            do
            {
                // The wait is one second on every pass, so the timing test below runs about once a
                // second and a due post can start up to a second late.
                repeatDelay = 1000;

                try
                {

                    // When this check fails, no post is attempted and lastMessageUpdate is left
                    // unchanged, so the first passing check after a long outage posts at once.
                    if (CommonFunctions.CheckDockAndInternetStatusIsOK())
                    {

                            // Measured from the end of the previous post attempt, whatever status
                            // it returned.
                            TimeSpan lastSent = DateTime.Now.Subtract(lastMessageUpdate);

                            // & binds tighter than ||, so this reads as (requested and at least 10
                            // s since the last post) or at least 1 minute since it. Example: flag
                            // set and 12 s elapsed posts; flag clear and 45 s elapsed waits; 61 s
                            // elapsed posts either way.
                            if (sendNewHealthPost & lastSent.TotalSeconds >= 10 || lastSent.TotalMinutes >= 1)
                            {
                                // The call is synchronous, so the loop makes no further checks
                                // until the send and its logging finish.
                                NewHealthPost();
                            }
                    }

                }
                catch (Exception e)
                {
                    log.Info("Exception with new health post data: " + e);
                }

            } while (!HttpPostReset.WaitOne(repeatDelay));
            // Reached only after HttpPostReset has been signalled.
            log.Info("Closing thread");

        }

        /// <summary>
        /// Set when the type is initialised, so the first post happens about ten seconds after the
        /// class is first used, because sendNewHealthPost starts true.
        /// </summary>
        public static DateTime lastMessageUpdate = DateTime.Now;

        /// <summary>
        /// Other code sets this to ask for an early post. NewHealthPost clears it before sending,
        /// so a request made during a send survives and triggers the next post ten seconds later.
        /// </summary>
        public static bool sendNewHealthPost = true;


        private static string onTime = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");


        /// <summary>
        /// Picks the wristband identifier by dock mode. MK3 sends the numeric serial. MK4 or an
        /// empty mode sends the first six bytes of peerAddress as hyphenated hex, for example bytes
        /// 0A 1B 2C 3D 4E 5F give "0A-1B-2C-3D-4E-5F". Any other mode gives "0".
        /// BitConverter.ToString throws if peerAddress is null or has fewer than six bytes.
        /// </summary>
        private static string selectBandSerial(int serial, byte[] peerAddress)
        {
            string serialValue = "0";

            if (Settings.Default.dockLegacyMode == "MK3")
            {
                serialValue = serial.ToString();
            }
            else if (Settings.Default.dockLegacyMode == "MK4" || Settings.Default.dockLegacyMode == "")
            {
                serialValue = BitConverter.ToString(peerAddress, 0, 6);
            }

            return serialValue;
        }

        /// <summary>
        /// Reads the dockCommand object from a server reply and passes its command text and
        /// requester name to Commands.ProcessCommand. A reply without dockCommand is logged and
        /// ignored.
        /// </summary>
        private static void CheckForCommands(string returnedCommands)
        {
            // requestAge is only logged and does not decide whether the command runs.
            int requestAge = 99;
            string requestorName = "";
            string command = "";
            
            try
            {
                JObject o = JObject.Parse(returnedCommands);

                // The explicit int conversion throws when dockStatusMessageId is missing or not
                // numeric. The catch below handles it, so no command runs in that case.
                _ = (int)o["dockStatusMessageId"];

                // A dockCommand that is not a JSON object throws on this cast, while an absent one
                // gives null and takes the early return.
                JObject dockCommand = (JObject)o["dockCommand"];

                if (dockCommand == null)
                {
                    log.Info("No command returned from health post");
                    return;
                }

                // A missing adminRequestAgeMinutes throws here as well, so all three fields must
                // be present before a command is processed.
                requestAge = (int)dockCommand["adminRequestAgeMinutes"];
                requestorName = (string)dockCommand["adminRequestorName"];
                command = (string)dockCommand["command"];


                log.Info("adminRequestAgeMinutes : " + requestAge);
                log.Info("adminRequestorName : " + requestorName);
                log.Info("command : " + command);

                // Reached only when every read above succeeded. Any failure skips the command and
                // is logged.
                Commands.ProcessCommand(command, requestorName);

            }
            catch (Exception Exc)
            {
                log.Info("JObject Exception " + Exc);
            }


        }


        /// <summary>
        /// Builds, sends and logs one health report on the calling thread, then hands a 201 reply
        /// body to ParseJson. Callers outside the loop can use it to post immediately.
        /// </summary>
        public static void NewHealthPost()
        {
            log.Info("Starting New Health Post");
            // Cleared before the send so that a request made while this post is in flight is not
            // lost.
            sendNewHealthPost = false;

            int result = 0;
            string rDescription = "";
            string rResponse = "";
            // The request message is disposed when the block ends, which is after the status,
            // reason and body have been copied out of the result.
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://dock.melviza.example/health"))
            {

                string data;

                request.Headers.UserAgent.ParseAdd("Docking Station");
                request.Headers.TryAddWithoutValidation("Accept-Charset", "UTF-8");
                // The API key comes from settings, and the Authorization header is supplied by the
                // pool authorisation helper.
                request.Headers.TryAddWithoutValidation("x-api-key", Settings.Default.xAPIKey);
                request.Headers.Authorization = MelvizaHttp.PoolAuth();
                // BuildJson returns an empty string when building fails. Nothing is posted then,
                // and like a failed post the attempt waits for the next interval.
                data = BuildJson();
                if (data == "")
                {
                    lastMessageUpdate = DateTime.Now;
                    return;
                }
                // The body is sent as UTF-8 bytes, which matches the Accept-Charset header set
                // above.
                request.Content = new ByteArrayContent(new UTF8Encoding().GetBytes(data));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                MelvizaHttp.Result completed = MelvizaHttp.Send(request, TimeSpan.FromMilliseconds(3000));


                // A transport error is only logged. The status, reason and body the result carries
                // are still used below.
                if (completed.Error != null)
                    log.Info(completed.Error.ToString());

                result = completed.StatusCode;
                rDescription = completed.Reason;
                rResponse = completed.Body;

                log.Info("New Health Post Status code = " + result);
                log.Info("New Health Post Status description = " + rDescription);
                log.Info("New Health Post Response = " + rResponse);


                // Only 201 counts as success, and only its body is parsed. The 400, 401 and 0
                // codes get their own log lines, and every other code is logged as unknown.
                if (result == 201)
                {
                    log.Info("NEW HEALTH POST SUCCESS");
                    ParseJson(rResponse);
                }
                else if (result == 400)
                {
                    log.Info("NEW HEALTH POST FAILED - FORMAT ERROR");


                }
                else if (result == 401)
                {
                    log.Info("NEW HEALTH POST FAILED - ACCESS TOKEN ERROR");
                }
                else if (result == 0)
                {
                    log.Info("NEW HEALTH POST FAILED - Incorrect dock serial number");
                }
                else
                {
                    log.Info("NEW HEALTH POST FAILED - ERROR UNKNOWN");
                }


                // Updated after every completed attempt, whether it succeeded or failed, so a
                // failed post also waits for the next interval.
                lastMessageUpdate = DateTime.Now;


            }
        }


        /// <summary>
        /// Refreshes the active band list, then assembles the whole report as one JObject and
        /// returns its indented JSON text. It returns an empty string if any value throws while
        /// being read. Wristbands are sorted by numeric serial and active bands by band_id, while
        /// lane displays keep list order. Lane display peer and relay addresses use their first six
        /// bytes in hyphenated hex.
        /// </summary>
        private static string BuildJson()
        {      
            DatabaseQueries.UpdateActiveBandList();

            string productVersion = Settings.Default.productVersion;
                                   

            var status = "";


            // This holds milliseconds since the Unix epoch, so statusDate is sent in
            // milliseconds.
            long unixTimeMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // StandardName gives the zone's standard-time name even while daylight saving is in
            // effect.
            TimeZone timeZone = TimeZone.CurrentTimeZone;


            try
            {

                // Constructor arguments are evaluated left to right, so ComposeErrorText runs and
                // sets errorLevel before alertLevel is read. Moving alertLevel above errorMessage
                // would send the previous report's level. accessToken holds the stored token only
                // when DockAuth has none, and otherwise starts as null. Voltages and currents use
                // "0.0", so 12.34 is sent as "12.3". The secondary dock sends a single space for
                // its unused fields. patchCheckDate is blank unless managedPc is set and a date is
                // recorded, and traceLoggingUntil is sent in UTC.
                JObject report = new JObject(
                    new JProperty("statusDate", unixTimeMilliseconds),
                    new JProperty("accessToken", windowsClubProject.Platform.DockAuth.HasToken ? null : Settings.Default.access_Token),
                    new JProperty("poolId", Settings.Default.pool_ID),
                    new JProperty("errorMessage", ComposeErrorText()),
                    new JProperty("alertLevel", errorLevel),
                    new JProperty("systemSleeping", !DockBays.baysOn),

                    new JProperty("dock", new JObject(
                        new JProperty("serial", CommonFunctions.GetDockSerial().ToString()),
                        new JProperty("voltage", DockStatus.dockVoltage.ToString("0.0")),
                        new JProperty("current", DockStatus.dockCurrent.ToString("0.0")),
                        new JProperty("bayPower", Convert.ToInt16(DockStatus.dockStatus).ToString()),
                        new JProperty("dwnChannel", Settings.Default.dockLegacyDownloadChannel.ToString()),
                        new JProperty("commChannel", Settings.Default.dockLegacyCommsChannel.ToString()),
                        new JProperty("dockNumber", Settings.Default.dockNumber),
                        new JProperty("dockVersion", DockStatus.version.ToString()),
                        new JProperty("dockDutyCycle", DockStatus.dutyCycle.ToString()),
                        new JProperty("dockPWMSetting", DockStatus.pwmSetting.ToString()),
                        new JProperty("dockConnectionStatus", DockStatus.connectionStatus.ToString())
                    )),

                    new JProperty("slaveDock", new JObject(
                        new JProperty("serial", DockStatusSlave.serial.ToString()),
                        new JProperty("voltage", DockStatusSlave.dockVoltage.ToString("0.0")),
                        new JProperty("current", DockStatusSlave.dockCurrent.ToString("0.0")),
                        new JProperty("bayPower", Convert.ToInt16(DockStatusSlave.dockStatus).ToString()),
                        new JProperty("dockNumber", " "),
                        new JProperty("dockVersion", DockStatusSlave.version.ToString()),
                        new JProperty("dockDutyCycle", " "),
                        new JProperty("dockPWMSetting", " ")
                    )),

                    new JProperty("computer", new JObject(
                        new JProperty("dotNetVersion", CommonFunctions.GetDotNetVersionInfo()),
                        new JProperty("windowsVersion", CommonFunctions.GetWindowsVersionInfo()),
                        new JProperty("user", windowsClubProject.Platform.PlatformServices.System.UserName()),
                        new JProperty("timeZone", timeZone.StandardName),
                        new JProperty("macAddress", GetMacAddress()),
                        new JProperty("windowsLanguage", System.Globalization.CultureInfo.InstalledUICulture.ThreeLetterISOLanguageName),
                        new JProperty("currentPoolLengthMeters", Settings.Default.currentLength),
                        new JProperty("hostName", System.Environment.MachineName),
                        new JProperty("cpuValue", SystemState.cpuValue.ToString("0")),
                        new JProperty("ramValue", SystemState.ramValue.ToString("0")),
                        new JProperty("freeSpaceInMb", SystemState.freeSpaceInMb.ToString("0")),
                        new JProperty("melvizaFolderSize", SystemState.melvizaFolderSize.ToString("0")),
                        new JProperty("downloadSuccess", ComPort.downloadSuccessPercent.ToString()),
                        new JProperty("downloadBandId", ComPort.downloadBandID.ToString()),
                        new JProperty("proxyServer", Settings.Default.proxyServer),
                        new JProperty("manualProxy", Settings.Default.manualProxy),
                        new JProperty("filesToUpload", Uploader.filesToUploadCount.ToString()),
                        new JProperty("platform", windowsClubProject.Platform.PlatformServices.Name),
                        new JProperty("teamViewer", windowsClubProject.Platform.RemoteAccess.TeamViewer),
                        new JProperty("tailscale", windowsClubProject.Platform.RemoteAccess.Tailscale),
                        new JProperty("osPackages", windowsClubProject.Platform.RemoteAccess.Packages),
                        new JProperty("rebootRequired", windowsClubProject.Platform.RemoteAccess.RebootRequired),
                        new JProperty("lastSelfRepair", windowsClubProject.Platform.RemoteAccess.LastRepair),
                        new JProperty("selfRepairChecked", windowsClubProject.Platform.RemoteAccess.SelfRepairChecked),
                        new JProperty("updateChannel", windowsClubProject.Platform.WindowsUpdateState.HealthChannel),
                        new JProperty("updateStatus", windowsClubProject.Platform.WindowsUpdateState.HealthStatus),
                        new JProperty("softwareVersion", productVersion)
                        )),

                    new JProperty("config", new JObject(
                        new JProperty("poolName",Properties.Settings.Default.poolName),
                        


                        new JProperty("allowNonMelvizaCards", Properties.Settings.Default.allowNonMelvizaCards),
                        new JProperty("card_Prefix", Properties.Settings.Default.card_Prefix),
                        new JProperty("card_Prefix2", Properties.Settings.Default.card_Prefix_2),
                        new JProperty("card_Prefix3", Properties.Settings.Default.card_Prefix_3),
                        new JProperty("card_Postfix", Properties.Settings.Default.card_Postfix),
                        new JProperty("strip_Prefix", Properties.Settings.Default.strip_Prefix),
                        new JProperty("strip_Postfix", Properties.Settings.Default.strip_Postfix),
                        new JProperty("cardRegex", Properties.Settings.Default.cardRegex),


                        new JProperty("remove_Zero", Properties.Settings.Default.remove_Zeros),
                        new JProperty("poolLength1", Properties.Settings.Default.poolLength1),
                        new JProperty("poolLength2", Properties.Settings.Default.poolLength2),
                        new JProperty("poolLength3", Properties.Settings.Default.poolLength3),
                        new JProperty("messageAreaEnabled", Properties.Settings.Default.messageAreaEnabled),
                        new JProperty("orangeMode", Properties.Settings.Default.orangeMode),
                        new JProperty("helpWebpage", Properties.Settings.Default.helpWebpage),
                        new JProperty("operatorLogoURL", Properties.Settings.Default.operatorLogoURL),
                        new JProperty("poolHomePage", Properties.Settings.Default.poolHomePage),


                        new JProperty("enableSlave", Properties.Settings.Default.enableSlave),
                        new JProperty("minimiseMain", Properties.Settings.Default.minimiseMain),
                        new JProperty("twentyBandMode", Properties.Settings.Default.twentyBandMode),
                        new JProperty("newUserPrompt", Properties.Settings.Default.newUserReminder),



                        new JProperty("dockLegacyMode", Properties.Settings.Default.dockLegacyMode),
                        new JProperty("comPortReader", Properties.Settings.Default.comPortReader), 
                        new JProperty("useComPort", Properties.Settings.Default.useComPort),
                        new JProperty("currentComPort", ReaderComPort.ReaderOneCurrentPort), 

                        new JProperty("serviceExpiryDate", Properties.Settings.Default.serviceExpiryDate),
                        new JProperty("paymentType", Properties.Settings.Default.paymentType),
                        new JProperty("enableScheduler", Properties.Settings.Default.enableScheduler),
                        new JProperty("convertToYards", Properties.Settings.Default.convertToYards),
                        new JProperty("supportPhoneNumber", Properties.Settings.Default.supportPhoneNo),


                        new JProperty("supportEmail", Properties.Settings.Default.supportEmail),
                        new JProperty("enableGyro", Properties.Settings.Default.enableGyro),
                        new JProperty("cardMaxLength", Properties.Settings.Default.card_Max_Length),
                        new JProperty("cardMinLength", Properties.Settings.Default.card_Min_Length),
                        new JProperty("enableMI", Properties.Settings.Default.enableMI),




                        new JProperty("sleepModeOn", false),
                        new JProperty("processID", SystemState.myWinProcessID.ToString()),
                        new JProperty("mk3DockPort", ComPort.dockPort),
                        new JProperty("activateFilter", Properties.Settings.Default.activateFilter),
                        

                        new JProperty("poolLength1Enabled", Properties.Settings.Default.poolLength1Enabled),
                        new JProperty("poolLength2Enabled", Properties.Settings.Default.poolLength2Enabled),
                        new JProperty("poolLength3Enabled", Properties.Settings.Default.poolLength3Enabled),
                        new JProperty("useComPortTwo", Properties.Settings.Default.useComPortTwo),
                        new JProperty("comPortReaderTwo", Properties.Settings.Default.comPortReaderTwo),


                        new JProperty("currentComPortTwo", ReaderComPortTwo.ReaderTwoCurrentPort),
                        new JProperty("maximiseMain", Properties.Settings.Default.maximiseMain),
                        new JProperty("kioskMode", Properties.Settings.Default.kioskMode),
                        new JProperty("bandTest", Properties.Settings.Default.bandTest),

                        
                        new JProperty("uiLanguage", Properties.Settings.Default.uiLanguage),
                        new JProperty("dockAuth", windowsClubProject.Platform.DockAuth.Mode),
                        new JProperty("dockTokenId", Properties.Settings.Default.dockTokenId),
                        new JProperty("dockTokenSerial", Properties.Settings.Default.dockTokenSerial),
                        new JProperty("serviceExpiryOveride", Properties.Settings.Default.serviceExpiryOveride),

                        new JProperty("sendSlackMessages", Properties.Settings.Default.sendSlackMessages),
                        new JProperty("sendDebugSlackMessages", Properties.Settings.Default.sendDebugSlackMessages),
                        new JProperty("dailyLogUpload", Properties.Settings.Default.dailyLogUpload),   
                        new JProperty("managedPc", Properties.Settings.Default.managedPc),
                        new JProperty("patchCheckDate", (Properties.Settings.Default.managedPc && Properties.Settings.Default.patchCheckLast != DateTime.MinValue) ? Properties.Settings.Default.patchCheckLast.ToString("yyyy-MM-dd") : ""),
                        new JProperty("patchFlags", Properties.Settings.Default.managedPc ? Properties.Settings.Default.patchCheckFlags : ""),
                        new JProperty("traceLogging", Properties.Settings.Default.traceLogging),
                        new JProperty("traceLoggingUntil", (Properties.Settings.Default.traceLogging ? Properties.Settings.Default.traceLoggingUntil.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") : ""))

                        )),
                    new JProperty("wristbands", new JArray(
                        from values in BSD
                        orderby values.serial
                        select new JObject(
                            new JProperty("serial", selectBandSerial(values.serial,values.peerAddress)),
                            new JProperty("dockId", values.bandID),
                            new JProperty("battery", values.battery),
                            new JProperty("state", values.mode),
                            new JProperty("stateLabel", CommonFunctions.GetStateText(values.mode)),
                            new JProperty("radioCount", values.RFQ),
                            new JProperty("rssi", values.rssi),
                            new JProperty("lagMillis", values.age),
                            new JProperty("version", values.version),
                            new JProperty("EOR", values.EOR),
                            new JProperty("dock", values.docked),
                            new JProperty("power", values.power),
                            new JProperty("timesUsed", values.timesUsed),
                            new JProperty("frequency", values.frequency),
                            new JProperty("p2Count", values.p2Count),
                            new JProperty("BIT", Convert.ToInt16(values.BIT)),
                            new JProperty("pressure",values.pressure),
                            new JProperty("temperature",values.temperature),
                            new JProperty("dockNumber",values.dockNumber)
                        )
                    )),
                    new JProperty("activeWristbands", new JArray(
                        from values in ActiveBSD
                        orderby values.band_id
                        select new JObject(
                            new JProperty("userId", values.user_id),
                            new JProperty("bandId", values.band_id),
                            new JProperty("dateCreated", values.date_created)
                        )
                    )),
                    new JProperty("laneDisplays", new JArray(
                        from values in LDSD
                        select new JObject(
                            new JProperty("peer", BitConverter.ToString(values.peerAddress, 0, 6)),
                            new JProperty("rssi", values.rssi),
                            new JProperty("age", CommonFunctions.GetLatency(values.age)),
                            new JProperty("mode", CommonFunctions.GetStateText(values.mode).PadRight(10, ' ')),
                            new JProperty("batt", values.batteryVoltage),
                            new JProperty("system", values.systemVoltage),
                            new JProperty("charge", values.chargeCurrent),
                            new JProperty("coilV", values.coilVoltage),
                            new JProperty("SSR", values.SSRsetting),
                            new JProperty("version", values.version),
                            new JProperty("relayPeer", BitConverter.ToString(values.peerAddressRelay, 0, 6))
                        )
                    ))

                );


                // With a token present, the accessToken key is removed entirely, so the server
                // receives no such key rather than a null value.
                if (windowsClubProject.Platform.DockAuth.HasToken)
                {
                    report.Remove("accessToken");
                }

                // JObject.ToString produces indented JSON.
                status = report.ToString();


            }

            catch (Exception EX)
            {
                // status is still empty at this point, so the log line holds only the exception
                // and the caller posts nothing.
                log.Info("Error creating JSON: " + EX + status);
            }
            
            return status;
        }



        /// <summary>
        /// Stores the caller's list reference as it is. If the caller changes that list while
        /// BuildJson is enumerating it, the enumeration throws and that report is not sent.
        /// </summary>
        public static void UpdateBandsRequest(List<BandData> bands, long timeNowMilli)
        {
            BSD = bands;
            ArrayTimeNowMilli = timeNowMilli;
        }

        /// <summary>
        /// Same reference handoff as UpdateBandsRequest, for the active band list read by the
        /// activeWristbands array.
        /// </summary>
        public static void UpdateActiveBandsRequest(List<ActiveBandData> activebands, long timeNowMilli)
        {
            ActiveBSD = activebands;
            ArrayTimeNowMilli = timeNowMilli;
        }

        /// <summary>
        /// Same reference handoff, for lane displays. Each entry must carry at least six bytes in
        /// both peerAddress and peerAddressRelay, or building the report fails.
        /// </summary>
        public static void UpdateLaneDisplayRequest(List<LaneDisplayData> laneDisplays, long timeNowMilli)
        {
            LDSD = laneDisplays;
            ArrayTimeNowMilli = timeNowMilli;
        }

        /// <summary>
        /// Returns the platform layer's network adapter description, which is sent under the
        /// macAddress key.
        /// </summary>
        public static string GetMacAddress()
        {
            return windowsClubProject.Platform.NetworkAdapter.Describe();
        }

        /// <summary>
        /// Alert level sent with each report. ComposeErrorText resets it to 1 and raises it to 3, 5
        /// or 10. Because it is static, the last computed level stays here between posts.
        /// </summary>
        public static int errorLevel = 1;

        /// <summary>
        /// Looks at pendingCommand in a 201 reply. A JSON true converts to the string "True" and
        /// triggers ApiCommand.ApiCommandGET. "False" is only logged, and a missing key or any
        /// other value does nothing.
        /// </summary>
        public static void ParseJson(string pendingCommandResponse)
        {
            string command = "";


            try
            {
                // Invalid JSON throws here, and the exception is logged below without any command
                // being started.
                JObject o = JObject.Parse(pendingCommandResponse);

                if (o.ContainsKey("pendingCommand"))
                {
                    command = (string)o["pendingCommand"];
                }

               

                // The comparison is exact and case-sensitive, so a string value "true" would not
                // match.
                if (command == "True")
                {                    
                    log.Info("pending command in Health message: " + command + " triggering ApiCommandAsync");
                    ApiCommand.ApiCommandGET();
                }

                if (command == "False")
                {
                    log.Info("No pending command in Health message, response was: " + command);
                }

            }
            catch (Exception Exc)
            {
                log.Info("JObject Exception " + Exc);
            }
        }


        /// <summary>
        /// Each check appends a bracketed tag and raises errorLevel to at least its own level,
        /// never lowering it. Example: MK4 mode at 7.5 V plus expiry state 1 gives " [DC Power
        /// Fault][text]" at level 10. The text always starts with a space, so a report with no
        /// faults sends " ".
        /// </summary>
        private static string ComposeErrorText()
        {

            //Constructs a list of error conditions 
            //and sets an errorLevel which is posted in every message 
            //an error level of 1 - fine. No message. 
            
            string ErrorMessage = " ";
                        
            // The reset is needed because errorLevel is static. Without it, a fault that has
            // cleared would keep raising the level in later reports.
            errorLevel = 1;

            if (Settings.Default.serviceExpiryOveride) { ErrorMessage += "[Service Expired Enabled]"; if (errorLevel < 10) {errorLevel = 10;} }

            // The voltage check applies only in MK3 or MK4 mode. An empty mode, which
            // selectBandSerial treats like MK4, skips it. The threshold is strictly below 8 V.
            if (Settings.Default.dockLegacyMode == "MK4" & DockStatus.dockVoltage < 8) { ErrorMessage += "[DC Power Fault]"; if (errorLevel < 10) { errorLevel = 10; }; }
            if (Settings.Default.dockLegacyMode == "MK3" & DockStatus.dockVoltage < 8) { ErrorMessage += "[DC Power Fault]"; if (errorLevel < 10) { errorLevel = 10; }; }

            // Applies in MK4 mode only and needs more than one pending file, so a single queued
            // file raises nothing.
            if (Settings.Default.dockLegacyMode == "MK4" & Uploader.filesToUploadCount > 1) { ErrorMessage += "[Files to upload = " + Uploader.filesToUploadCount.ToString() + "]"; if (errorLevel < 10) { errorLevel = 10; } }

            if (ReaderComPort.cardReaderFault) { ErrorMessage += "[Card Reader Fault]"; if (errorLevel < 10) { errorLevel = 10; } }


            // Item1 is a state code and Item2 is display text. Codes 1, 2 and 3 map to levels 3, 5
            // and 10, and any other code adds nothing.
            var serviceexpiry = GuiSetup.ServiceExpiry();

            if (serviceexpiry.Item1 == 1) { ErrorMessage += "[" + serviceexpiry.Item2 + "]"; if (errorLevel < 3) { errorLevel = 3; } }

            if (serviceexpiry.Item1 == 2) { ErrorMessage += "[" + serviceexpiry.Item2 + "]"; if (errorLevel < 5) { errorLevel = 5; } }

            if (serviceexpiry.Item1 == 3) { ErrorMessage += "[" + serviceexpiry.Item2 + "]"; if (errorLevel < 10) { errorLevel = 10; } }


            if (MainForm.hardDriveLow) { ErrorMessage += "[Hard drive space low]"; if (errorLevel < 10) { errorLevel = 10; } }

            var remoteAccessError = windowsClubProject.Platform.RemoteAccess.ErrorText();

            // Any non-empty text is appended exactly as returned, with no brackets added here, and
            // raises the level to at least 5.
            if (remoteAccessError != "") { ErrorMessage += remoteAccessError; if (errorLevel < 5) { errorLevel = 5; } }

            // Applies whatever the dock mode is, and triggers only when the success percentage is
            // exactly zero.
            if (ComPort.downloadSuccessPercent == 0) { ErrorMessage += "[MK3 download is struggling]"; if (errorLevel < 10) { errorLevel = 10; } }


            return ErrorMessage;
        }
    }

}
