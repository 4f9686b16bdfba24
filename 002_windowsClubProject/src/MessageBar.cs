/*
 * Keeps the dock's message bar filled with news messages from the cloud service, showing each one
 * for thirty seconds. Whenever Platform.StuckDownloads reports a slow wristband, its notice takes
 * over the bar until it clears. MessageBarThread refetches through ApiMessageBarGet when nothing
 * is loaded or the last successful fetch is ten minutes old. That fetch fills totalMessage,
 * messageDataReady and lastMessageUpdate, and it also sets MainForm.promoCode. Every wait goes
 * through MessageBarReset, so signalling it ends the thread promptly from inside the rotation or
 * the notice.
 */
using System;

namespace windowsClubProject
{
    public class MessageBar
    {
        public static System.Threading.ManualResetEvent MessageBarReset = new System.Threading.ManualResetEvent(false);
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Null until the first fetch with a non-blank reply, so readers check messageDataReady
        /// first.
        /// </summary>
        public static string[] totalMessage;
        public const int MessageTime = 30000;
        public static bool messageDataReady = false;
        public static DateTime lastMessageUpdate = System.DateTime.Now;

        public static void MessageBarThread()
        {
            bool exitFlag;
            do
            {
                var delay = 20000;
                try
                {
                    if (CommonFunctions.CheckDockAndInternetStatusIsOK())
                    {
                        var timeSinceLastUpdate = System.DateTime.Now.Subtract(lastMessageUpdate);
                        LogLevels.Trace(log, "Message Bar Data was last update: " + timeSinceLastUpdate.TotalMinutes.ToString());
                        // A failed or blank fetch leaves lastMessageUpdate and any earlier
                        // messages as they were. With stale data the fetch is therefore retried
                        // every cycle while the old messages keep showing.
                        if (!messageDataReady | (timeSinceLastUpdate.TotalMinutes >= 10))
                        {
                            log.Info("Getting Message Bar Data");
                            ApiMessageBarGet();
                        }

                        if (messageDataReady)
                        {
                            for (int i = 0; i < totalMessage.Length; i++)
                            {
                                // A slow-download warning preempts the rotation entirely (and shouldn't have
                                // to wait out a whole cycle before it shows).
                                if (ShowSlowBandNotice())
                                {
                                    log.Info("Closing thread");
                                    return;
                                }

                                log.Info("MessageBar " + i.ToString() + " " + totalMessage[i]);
                                MainForm.RequestUpdateMessageBarLabel(totalMessage[i]);

                                // No pause follows the last message here; the Pause(MessageTime)
                                // at the end of the cycle gives it its thirty seconds. A
                                // three-message list therefore cycles in about ninety seconds. An
                                // empty array shows nothing but still waits thirty seconds.
                                if ((i < (totalMessage.Length - 1)) && Pause())
                                {
                                    log.Info("Closing thread");
                                    return;
                                }
                            }

                            delay = MessageTime;
                        }
                        else if (ShowSlowBandNotice())
                        {
                            // Nothing from the messages service, but a stalled wristband is still worth showing.
                            log.Info("Closing thread");
                            return;
                        }
                    }
                    else
                    {
                        LogLevels.Trace(log, "Skipping Message Bar update");
                    }
                }
                catch (System.Exception exception)
                {
                    log.Info("Exception with Message Bar data: " + exception);
                }

                // When messages were shown, the wait is the slow-aware Pause; otherwise it is a
                // plain twenty-second wait. Either one returns true only when the thread must
                // stop.
                exitFlag = delay == MessageTime ? Pause(delay) : MessageBarReset.WaitOne(delay);

            } while (!exitFlag);
            log.Info("Closing thread");
        }

        // Puts the slow-download notice on the bar, and keeps it there until the transfer
        // recovers (returns false) or the thread is asked to stop (returns true).
        // Polled each second.
        static bool ShowSlowBandNotice()
        {
            // shown remembers the text on the bar, so the label is updated only when the notice
            // text changes. If no notice is pending on the first poll, the method returns false at
            // once and leaves the bar untouched.
            string shown = null;
            do
            {
                string message = Platform.StuckDownloads.SlowMessage();
                if (message == null)
                {
                    if (shown != null)
                        log.Info("MessageBar slow wristband notice cleared");
                    return false;
                }

                if (message != shown)
                {
                    shown = message;
                    log.Info("MessageBar slow wristband: " + message);
                    MainForm.RequestUpdateMessageBarLabel(message);
                }
            }
            while (!MessageBarReset.WaitOne(1000));

            return true;
        }

        // Waits out the display time in one-second slices, so a transfer that goes
        // slow lands on the bar within a second rather than whenever the rotation next
        // gets around.
        static bool Pause(int time = MessageTime)
        {
            // A 30000 ms wait gives thirty one-second slices. A notice found mid-wait ends the
            // pause: it returns true if the thread was stopped while the notice was up, or false
            // once the notice clears, so the rotation moves straight to the next message.
            for (int j = 0; j < time; j = j + 1000)
            {
                if (MessageBarReset.WaitOne(1000))
                    return true;

                if (Platform.StuckDownloads.SlowMessage() != null)
                    return ShowSlowBandNotice();
            }
            return false;
        }

        public static void ApiMessageBarGet()
        {
            try
            {
                // Returns before any request while the dock needs signing in, leaving the current
                // messages in place. The skip is logged through InfoEvery with a ten-minute span.
                if (Platform.DockAuth.SignInNeeded)
                {
                    LogLevels.InfoEvery(log, "skipped news items sign-in", TimeSpan.FromMinutes(10), "Skipped getting the news items: the docking station needs signing in");
                    return;
                }

                string responseFromServer = "";
                if (CommonFunctions.CheckDockAndInternetStatusIsOK())
                {
                    responseFromServer = MelvizaHttp.GetString("https://api.melviza.com/v2/dockNewsItem/" + Properties.Settings.Default.pool_ID, anonymous: true, timeout: MelvizaHttp.DefaultTimeout);
                    log.Info("MessageBar Response from server = " + responseFromServer);

                    // Pull the promo code out of "...  PROMOCODE  is your promo code to ..."
                    MainForm.promoCode = ExtractPromoCode(responseFromServer);

                    if (responseFromServer != "")
                    {
                        // The reply must be a JSON array of strings. Anything else throws into the
                        // general catch, leaving messageDataReady and the old messages unchanged.
                        totalMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(responseFromServer);
                        messageDataReady = true;
                        lastMessageUpdate = System.DateTime.Now;
                    }
                    else log.Info("Blank ApiMessageBarGet response from server");
                }
                else
                {
                    LogLevels.InfoEvery(log, "skipped ApiMessageBarGet", TimeSpan.FromMinutes(10), "Skipped ApiMessageBarGet: " + CommonFunctions.NotReadyReason());
                }
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                log.Info("A WebException has been caught when trying to look up ApiMessageBarGet details");
                log.Info(e.ToString());
                // Only exceptions that carry a status code get the per-status log lines; other
                // failures just log the exception.
                if (e.StatusCode.HasValue)
                {
                    log.Info("The server returned protocol error when trying to look up ApiMessageBarGet details");
                    log.Info(((int)e.StatusCode.Value).ToString() + " - " + e.StatusCode.ToString());
                    if (e.StatusCode.Value == System.Net.HttpStatusCode.BadRequest)
                    {
                        log.Info("POOL CANNOT BE FOUND");
                    }

                    if (e.StatusCode.Value == System.Net.HttpStatusCode.ServiceUnavailable)
                    {
                        log.Info("SERVER IS DOWN/NOT AVAILABLE");
                    }

                    if (e.StatusCode.Value == System.Net.HttpStatusCode.NotFound)
                    {
                        log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                    }

                    if (e.StatusCode.Value == System.Net.HttpStatusCode.Unauthorized)
                    {
                        log.Info("ACCESS TOKEN ERROR");
                    }
                }
            }
            catch (System.Exception exception)
            {
                log.Info(exception.ToString());
            }
        }



        public static string ExtractPromoCode(string messageBarResponse)
        {
            try
            {
                // Look for pattern: "CODE  is your promo code to ..."
                // The code is the run of capitals, digits and dashes before whitespace and "is your promo code"
                string pattern = @"([A-Z0-9-]+)\s+is your promo code";
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(messageBarResponse, pattern);

                if (match.Success)
                {
                    return "Promo Code: " + match.Groups[1].Value;
                }
                return "";
            }
            catch (System.Exception ex)
            {
                log.Error("Error extracting promo code: " + ex.Message);
                return "";
            }
        }
    }
}
