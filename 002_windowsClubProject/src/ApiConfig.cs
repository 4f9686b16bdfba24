/*
 * Downloads the pool's configuration from the config endpoint and copies its fields into the
 * application settings, and separately loads proxy details from a local file into static fields on
 * MainForm. ApiConfigAsync runs only when InternetTest reports a connection. It sends an
 * authorised GET with a five-second timeout and, on 200, passes the body to ParseJson, saves the
 * settings and then calls CommonFunctions.updatePoolSettingsJson. ParseJson overwrites only the settings whose keys
 * are present, except the three pool lengths and their enabled flags, which are always rewritten.
 * Afterwards it asks the main form to refresh. ParseJsonSecure accepts the proxy file as protected
 * text, plain JSON or an encrypted file, and reads only the four proxy keys.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using log4net;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace windowsClubProject
{
    /// <summary>
    /// Every member is static, so a running process shares one logger and writes into the one
    /// Properties.Settings.Default instance.
    /// </summary>
    public class ApiConfig
    {

        /// <summary>
        /// The logger is named after the declaring type, so every message from this class shares
        /// one logger name.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
        (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns 200 only when the server answered OK and the body was handed to ParseJson; every
        /// other outcome returns 0, including a skip, an error status, a timeout or an exception.
        /// </summary>
        public static async Task<int> ApiConfigAsync()
        {
            // Starts at 0 and is set only on the OK path, so callers can treat any value other
            // than 200 as "nothing applied from the server".
            int code = 0;
            // The whole request is skipped while InternetTest.internetResult is false.
            if (InternetTest.internetResult)
            {
                try
                {
                    // The pool ID comes from the settings, and ParseJson may overwrite it from the
                    // response, so the next call can go to a different pool's URL.
                    string url = "https://api.pool-service.example/pools/poolConfig/"
                                 + Properties.Settings.Default.pool_ID;
                    using var _req = new HttpRequestMessage(HttpMethod.Get, url);
                    // The authorization header comes from MelvizaHttp.PoolAuth() and is built
                    // fresh for every request.
                    _req.Headers.Authorization = MelvizaHttp.PoolAuth();
                    // After five seconds the token cancels SendAsync; the resulting cancellation
                    // exception lands in the general catch below and the method returns 0.
                    using var timeout = new CancellationTokenSource(
                        TimeSpan.FromMilliseconds(5000));
                    using (var response = await MelvizaHttp.Client
                        .SendAsync(_req, timeout.Token))
                    {
                        log.Info("url: " + url);

                        log.Info("Config API Response Code: " + ((int)response.StatusCode));

                        // The body is read before the status is checked, so error responses are
                        // also read in full, although only an OK body is used.
                        string responseText = await response.Content.ReadAsStringAsync();

                        // The body is logged through LogSafe.Json with the names of the two fields
                        // that ParseJson unprotects as secrets. ParseJson catches its own
                        // exceptions, so 200 here means the server answered OK, not that every
                        // setting was applied.
                        if (response.StatusCode == HttpStatusCode.OK && responseText != null)
                        {
                            log.Info("Config API Result: " + LogSafe.Json(responseText, "accessToken", "healthPostApiKey"));
                            ParseJson(responseText);
                            Properties.Settings.Default.Save();
                            CommonFunctions.updatePoolSettingsJson();
                            code = 200;
                        }
                        // These status checks only write log lines; none of them changes the
                        // return value, which stays 0.
                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            log.Info("SERVER IS DOWN/NOT AVAILABLE");
                        }
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                        }
                        if (response.StatusCode == HttpStatusCode.MethodNotAllowed)
                        {
                            log.Info("THE DOCK DOES NOT MATCH THE POOL IN THE DATABASE");
                        }
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            log.Info("ACCESS TOKEN ERROR");
                        }

                    }
                }
                catch (WebException Ex)
                {
                    log.Info("A WebException has been caught when trying to look up Config API details");
                    log.Info(Ex.ToString());
                    // Only a protocol error carries a server response, so only in that case is
                    // Ex.Response cast and its status code logged.
                    if (Ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        log.Info("The server returned protocol error when trying to look up Config API details");
                        var response = (HttpWebResponse)Ex.Response;
                        log.Info(((int)response.StatusCode) + " - " + response.StatusCode.ToString());

                    }
                }
                catch (Exception Ex)
                {
                    // Any other failure, including the timeout cancellation, is logged, and the
                    // method falls through to return 0.
                    log.Info(Ex.ToString());
                }

            }
            else
            {
                // When offline, the skip is reported through LogLevels.InfoEvery with a key and a
                // ten-minute span, together with the reason from CommonFunctions.NotReadyReason().
                LogLevels.InfoEvery(log, "skipped Config API get", TimeSpan.FromMinutes(10),
                    "Skipped Config API get: " + CommonFunctions.NotReadyReason());
            }
            return code;
        }

        ///////////////////////FUNCTION TO PARSE JSON///////////////////////////

        //FUNCTION TO PARSE THE JSON RESPONSE FROM CONFIG API
        public static void ParseJson(string jsonMessage)
        {
            // The three lengths start as the string "0", which later stands for "no length". If
            // poolLengths is missing or empty, all three lengths are stored as 0 and their buttons
            // are disabled.
            JArray poolLengths;
            string poolLength1 = "0";
            string poolLength2 = "0";
            string poolLength3 = "0";


            // One try covers every assignment, so a bad value (a wrong JSON type for a cast, an
            // unparsable number) stops processing at that key. Settings assigned before it stay
            // changed, settings after it keep their old values, and RequestUpdateGui is not
            // called.
            try
            {
                JObject json = JObject.Parse(jsonMessage);

                //PARSE THE POOL LENGTH, THIS APPLIES TO ALL DOCKS

                if (json.ContainsKey("poolLengths"))
                {
                    poolLengths = (JArray)json.SelectToken("poolLengths");
                    // Only the first three elements are read. For [25, 50], poolLength1 = "25",
                    // poolLength2 = "50" and poolLength3 stays "0". For four or more elements,
                    // everything past index 2 is ignored.
                    int arrayLength = poolLengths.Count;
                    if (arrayLength == 1)
                    {
                        poolLength1 = poolLengths[0].Value<string>();
                    }
                    if (arrayLength == 2)
                    {
                        poolLength1 = poolLengths[0].Value<string>();
                        poolLength2 = poolLengths[1].Value<string>();
                    }
                    if (arrayLength >= 3)
                    {
                        poolLength1 = poolLengths[0].Value<string>();
                        poolLength2 = poolLengths[1].Value<string>();
                        poolLength3 = poolLengths[2].Value<string>();
                    }
                }

                // An empty poolId is ignored, so the stored pool ID is never blanked by the
                // response.
                if ((json.ContainsKey("poolId")) && ((string)json["poolId"] != ""))
                {
                    Properties.Settings.Default.pool_ID = (string)json["poolId"];
                }
                if (json.ContainsKey("accessToken"))
                {
                    // If the token can't be unprotected, or unprotects to an empty string, the
                    // stored access token is left unchanged.
                    string unprotected = Platform.SecretStore.Unprotect((string)json["accessToken"]);
                    if (!string.IsNullOrEmpty(unprotected))
                    {
                        Properties.Settings.Default.access_Token = unprotected;
                    }
                }
                // A null array element reaches Double.Parse as null and throws, and any text that
                // isn't a number also throws; both go to the catch. The text is JSON's dot-decimal
                // form, so it is read in the invariant culture, whatever the PC's culture.
                Properties.Settings.Default.poolLength1 = Double.Parse(poolLength1, System.Globalization.CultureInfo.InvariantCulture);
                Properties.Settings.Default.poolLength2 = Double.Parse(poolLength2, System.Globalization.CultureInfo.InvariantCulture);
                Properties.Settings.Default.poolLength3 = Double.Parse(poolLength3, System.Globalization.CultureInfo.InvariantCulture);
                if (json.ContainsKey("enableMessageBox"))
                {
                    Properties.Settings.Default.messageAreaEnabled = (bool)json["enableMessageBox"];
                }

                if (json.ContainsKey("orangeSystem"))
                {
                    Properties.Settings.Default.orangeMode = (bool)json["orangeSystem"];
                }

                if (json.ContainsKey("allowNonMelvizaCards"))
                {
                    Properties.Settings.Default.allowNonMelvizaCards = (bool)json["allowNonMelvizaCards"];
                }

                if (json.ContainsKey("stripPostfix"))
                {
                    Properties.Settings.Default.strip_Postfix = (bool)json["stripPostfix"];
                }
                if (json.ContainsKey("stripPrefix"))
                {
                    Properties.Settings.Default.strip_Prefix = (bool)json["stripPrefix"];
                }
                if (json.ContainsKey("cardPrefix"))
                {
                    Properties.Settings.Default.card_Prefix = (string)json["cardPrefix"];
                }
                if (json.ContainsKey("cardPrefix2"))
                {
                    Properties.Settings.Default.card_Prefix_2 = (string)json["cardPrefix2"];
                }
                if (json.ContainsKey("cardPrefix3"))
                {
                    Properties.Settings.Default.card_Prefix_3 = (string)json["cardPrefix3"];
                }
                if (json.ContainsKey("cardPostfix"))
                {
                    Properties.Settings.Default.card_Postfix = (string)json["cardPostfix"];
                }
                if (json.ContainsKey("removeZeros"))
                {
                    Properties.Settings.Default.remove_Zeros = (bool)json["removeZeros"];
                }
                if (json.ContainsKey("cardRegex"))
                {
                    Properties.Settings.Default.cardRegex = (string)json["cardRegex"];
                }

                if (json.ContainsKey("poolName"))
                {
                    Properties.Settings.Default.poolName = (string)json["poolName"];
                }
                if (json.ContainsKey("operatorLogoUrl"))
                {
                    Properties.Settings.Default.operatorLogoURL = (string)json["operatorLogoUrl"];
                }
                if (json.ContainsKey("poolHomepage"))
                {
                    Properties.Settings.Default.poolHomePage = (string)json["poolHomepage"];
                }
                if (json.ContainsKey("serviceExpiryDate"))
                {

                    // An empty expiry string stores a fixed fallback date rather than leaving the
                    // old value.
                    if ((string)json["serviceExpiryDate"] == "")
                    {
                        Properties.Settings.Default.serviceExpiryDate =
                            DateTime.ParseExact("2009-09-15", "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // The string is parsed with Convert.ToDateTime under the current culture,
                        // formatted as yyyy-MM-dd and parsed back, which drops the time of day. A
                        // value with a time comes back as midnight of the same day.
                        string date_convert = Convert.ToDateTime((string)json["serviceExpiryDate"])
                            .ToString("yyyy-MM-dd");
                        Properties.Settings.Default.serviceExpiryDate = DateTime.ParseExact(
                            date_convert, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                if (json.ContainsKey("paymentType"))
                {

                    // An empty payment type is stored as "purchase_order" instead of an empty
                    // string.
                    if ((string)json["paymentType"] == "")
                    {
                        Properties.Settings.Default.paymentType = "purchase_order";
                    }
                    else
                    {
                        Properties.Settings.Default.paymentType = (string)json["paymentType"];
                    }
                }
                if (json.ContainsKey("useWebHelpPage"))
                {
                    Properties.Settings.Default.helpWebpage = (bool)json["useWebHelpPage"];
                }

                // setting displays the current pool being used on the live tab, default is set to poolLength1
                if (poolLength1 != "0")
                {
                    Properties.Settings.Default.currentLength = Properties.Settings.Default.poolLength1;
                }


                //LOGIC TO ENABLE/DISABLE BUTTONS                
                if (poolLength1 != "0")
                {
                    Properties.Settings.Default.poolLength1Enabled = true;
                }
                else
                {

                    Properties.Settings.Default.poolLength1Enabled = false;
                }

                if (poolLength2 != "0")
                {
                    Properties.Settings.Default.poolLength2Enabled = true;
                }
                else
                {

                    Properties.Settings.Default.poolLength2Enabled = false;

                }
                if (poolLength3 != "0")
                {
                    Properties.Settings.Default.poolLength3Enabled = true;
                }
                else
                {

                    Properties.Settings.Default.poolLength3Enabled = false;
                }

                if (json.ContainsKey("minimiseMain"))
                {
                    Properties.Settings.Default.minimiseMain = (bool)json["minimiseMain"];
                }



                if (json.ContainsKey("twentyBandMode"))
                {
                    Properties.Settings.Default.twentyBandMode = (bool)json["twentyBandMode"];
                }

                if (json.ContainsKey("newUserPrompt"))
                {
                    Properties.Settings.Default.newUserReminder = (bool)json["newUserPrompt"];
                }

                if (json.ContainsKey("enableSlave"))
                {
                    Properties.Settings.Default.enableSlave = (bool)json["enableSlave"];
                }

                if (json.ContainsKey("dockLegacyMode"))
                {
                    Properties.Settings.Default.dockLegacyMode = (string)json["dockLegacyMode"];
                }

                if (json.ContainsKey("useComPort"))
                {
                    Properties.Settings.Default.useComPort = (bool)json["useComPort"];
                }

                if (json.ContainsKey("comPortReader"))
                {
                    Properties.Settings.Default.comPortReader = (string)json["comPortReader"];
                }

                if (json.ContainsKey("useComPortTwo"))
                {
                    Properties.Settings.Default.useComPortTwo = (bool)json["useComPortTwo"];
                }

                if (json.ContainsKey("comPortReaderTwo"))
                {
                    Properties.Settings.Default.comPortReaderTwo = (string)json["comPortReaderTwo"];
                }

                if (json.ContainsKey("enableScheduler"))
                {
                    Properties.Settings.Default.enableScheduler = (bool)json["enableScheduler"];
                }

                if (json.ContainsKey("convertToYards"))
                {
                    Properties.Settings.Default.convertToYards = (bool)json["convertToYards"];
                }

                if (json.ContainsKey("healthPostApiKey"))
                {
                    string hApiToken = Platform.SecretStore.Unprotect((string)json["healthPostApiKey"]);
                    if (!string.IsNullOrEmpty(hApiToken))
                    {
                        Properties.Settings.Default.xAPIKey = hApiToken;
                    }
                }

                if (json.ContainsKey("supportEmail"))
                {
                    Properties.Settings.Default.supportEmail = (string)json["supportEmail"];
                }

                if (json.ContainsKey("supportPhoneNo"))
                {
                    Properties.Settings.Default.supportPhoneNo = (string)json["supportPhoneNo"];
                }

                if (json.ContainsKey("enableGyro"))
                {
                    Properties.Settings.Default.enableGyro = (bool)json["enableGyro"];
                }

                if (json.ContainsKey("enableMI"))
                {
                    Properties.Settings.Default.enableMI = (bool)json["enableMI"];
                }

                if (json.ContainsKey("downloadChannel"))
                {
                    // Convert.ToInt16 turns a null string into 0, throws on text that isn't a
                    // number, and overflows beyond the Int16 range; both exceptions go to the
                    // catch.
                    Properties.Settings.Default.dockLegacyDownloadChannel = Convert.ToInt16((string)json["downloadChannel"]);
                }

                if (json.ContainsKey("commsChannel"))
                {
                    Properties.Settings.Default.dockLegacyCommsChannel = Convert.ToInt16((string)json["commsChannel"]);
                }

                if (json.ContainsKey("dockNumber"))
                {
                    Properties.Settings.Default.dockNumber = (string)json["dockNumber"];
                }

                if (json.ContainsKey("dutySetting"))
                {
                    // The explicit int cast throws if dutySetting is null or can't be converted to
                    // an integer.
                    Properties.Settings.Default.dutySetting = (int)json["dutySetting"];
                }

                if (json.ContainsKey("activateFilter"))
                {
                    Properties.Settings.Default.activateFilter = (bool)json["activateFilter"];
                }


                if (json.ContainsKey("maximiseMain"))
                {
                    Properties.Settings.Default.maximiseMain = (bool)json["maximiseMain"];
                }

                if (json.ContainsKey("kioskMode"))
                {
                    Properties.Settings.Default.kioskMode = (bool)json["kioskMode"];
                }

                // Both the new and stored languages are normalised before comparing, so a change
                // in case or format alone does not re-apply the language.
                if (json.ContainsKey("uiLanguage"))
                {
                    string langNew = Platform.UiLanguage.Normalise((string)json["uiLanguage"]);
                    if (langNew != Platform.UiLanguage.Normalise(Properties.Settings.Default.uiLanguage))
                    {
                        Platform.UiLanguage.Apply(langNew);
                    }
                    // The normalised value is stored even when it matched, so the setting ends up
                    // in normalised form.
                    Properties.Settings.Default.uiLanguage = langNew;
                }

                if (json.ContainsKey("dailyLogUpload"))
                {

                    Properties.Settings.Default.dailyLogUpload = (bool)json["dailyLogUpload"];
                }

                if (json.ContainsKey("managedPc"))
                {
                    Properties.Settings.Default.managedPc = (bool)json["managedPc"];
                }

                // The minimum-version string is stored only when Platform.PatchCheck.ParseVersion
                // accepts it; a malformed value keeps the previous setting.
                if (json.ContainsKey("teamViewerMinVersion")
                    && Platform.PatchCheck.ParseVersion((string)json["teamViewerMinVersion"]) != null)
                {
                    Properties.Settings.Default.teamViewerMinVersion = (string)json["teamViewerMinVersion"];
                }

                if (json.ContainsKey("maxSwipeCharacters"))
                {
                    // The swipe length limits are stored as strings, exactly as received.
                    Properties.Settings.Default.card_Max_Length = (string)json["maxSwipeCharacters"];
                }

                if (json.ContainsKey("minSwipeCharacters"))
                {
                    Properties.Settings.Default.card_Min_Length = (string)json["minSwipeCharacters"];
                }

                if (json.ContainsKey("proxyServer"))
                {
                    Properties.Settings.Default.proxyServer = (bool)json["proxyServer"];
                }

                if (json.ContainsKey("manualProxy"))
                {
                    Properties.Settings.Default.manualProxy = (bool)json["manualProxy"];
                }

                if (json.ContainsKey("serviceExpiryOveride"))
                {
                    Properties.Settings.Default.serviceExpiryOveride = (bool)json["serviceExpiryOveride"];
                }

                if (json.ContainsKey("sendDebugSlackMessages"))
                {
                    Properties.Settings.Default.sendDebugSlackMessages = (bool)json["sendDebugSlackMessages"];
                }

                if (json.ContainsKey("sendSlackMessages"))
                {
                    Properties.Settings.Default.sendSlackMessages = (bool)json["sendSlackMessages"];
                }


                // This reads the setting after activateFilter may have been updated above, or its
                // old value if the key was absent. When it is false, dockNumber is forced to "2",
                // overriding any dockNumber from this response.
                if (Properties.Settings.Default.activateFilter.Equals(false))
                {
                    Properties.Settings.Default.dockNumber = "2";
                }

                // The GUI refresh is requested only after every key has been processed without an
                // exception.
                MainForm.RequestUpdateGui();

            }
            catch (Exception Ex)
            {
                log.Info("JObject Exception " + Ex);
                MessageBox.Show("Error updating apiConfig settings. Please contact support@pool-service.example or call +44(0)1632 960000 for assistance: \n\n\n\n" + Ex);
            }
        }


        ///////////////////////FUNCTION TO PARSE SECURE JSON///////////////////////
        public static void ParseJsonSecure(string jsonLocation)
        {
            // An empty string means "nothing to apply". It stays empty if the file is missing, if
            // unprotecting returns null, or if the file content is empty.
            string jsonMessage = "";
            if (File.Exists(jsonLocation))
            {
                string fileContent = File.ReadAllText(jsonLocation);
                // The file format is detected in this order: text recognised by SecretStore, then
                // raw JSON whose first non-blank character is "{", and otherwise the
                // CommonFunctions.DecryptFile path.
                if (Platform.SecretStore.IsProtected(fileContent))
                {
                    jsonMessage = Platform.SecretStore.Unprotect(fileContent) ?? "";
                }
                else if (fileContent.TrimStart().StartsWith("{"))
                {
                    jsonMessage = fileContent;
                }
                else
                {
                    jsonMessage = CommonFunctions.DecryptFile(jsonLocation);
                }
            }
            //check that file decrypted correctly
            if (jsonMessage != "")
            {
                try
                {
                    JObject json = JObject.Parse(jsonMessage);
                    // Proxy values go into static fields on MainForm, not into settings, and each
                    // one is replaced only if its key is present.
                    if (json.ContainsKey("proxyHost"))
                    {
                        MainForm.proxyHost = (string)json["proxyHost"];
                    }

                    if (json.ContainsKey("proxyPort"))
                    {
                        MainForm.proxyPort = (string)json["proxyPort"];
                    }

                    if (json.ContainsKey("proxyUsername"))
                    {
                        MainForm.proxyUsername = (string)json["proxyUsername"];
                    }

                    if (json.ContainsKey("proxyPassword"))
                    {
                        MainForm.proxyPassword = (string)json["proxyPassword"];
                    }
                }
                catch (Exception Ex)
                {
                    // A parse failure or a non-string value is logged and shown in a message box.
                    // Proxy fields assigned before the failing key keep their new values.
                    log.Info("JObject Exception " + Ex);
                    MessageBox.Show("Error updating apiConfig settings. Please contact support@pool-service.example or call +44(0)1632 960000 for assistance: \n\n\n\n" + Ex);
                }

            }
        }

    }
}
