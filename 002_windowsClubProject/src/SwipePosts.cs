/*
 * Reports wristband swipes recorded in the local database to the cloud service. Every five
 * seconds, when the dock and internet are ready, SwipePostThread loads the next swipe into the
 * static fields. Once that swipe is more than two minutes old, swipePoster sends it as a form post
 * and marks it posted on HTTP 200; any other reply delays the next attempt to thirty seconds. The
 * static fields carry the record from DatabaseQueries.GetSwipeData to swipePoster, so swipePoster
 * expects the thread to have loaded them first.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace windowsClubProject
{
    public class SwipePosts
    {
        public static System.Threading.ManualResetEvent SwipePostReset = new System.Threading.ManualResetEvent(false);
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// False while a post is in flight and after any reply other than 200.
        /// </summary>
        public static bool swipePostSuccess = true;
        public static bool postedDataReady = false;

        public static int session_data_id;
        public static string user_id;
        public static string band_id;
        public static DateTime date_created;
        public static int posted;
        public static string swipe_text;

        public static void SwipePostThread()
        {
            bool exitFlag;
            int post_delay;
            do
            {
                post_delay = 5000;

                try
                {
                    if (CommonFunctions.CheckDockAndInternetStatusIsOK())
                    {
                        var swipedata = DatabaseQueries.GetSwipeData();
                        postedDataReady = swipedata.Item1;
                        session_data_id = swipedata.Item2;
                        user_id = swipedata.Item3;
                        band_id = swipedata.Item4;
                        date_created = swipedata.Item5;
                        posted = swipedata.Item6;
                        swipe_text = swipedata.Item7;

                        if (postedDataReady)
                        {
                            // date_created is compared with UtcNow, so it is treated as UTC.
                            // 120000 ms is two minutes; younger swipes wait for a later pass.
                            if ((DateTime.UtcNow - date_created).TotalMilliseconds > 120000)
                            {
                                // Any reply other than exactly 200, including other 2xx codes,
                                // leaves the swipe unposted and delays the next attempt by thirty
                                // seconds.
                                if (swipePoster().Item1 != 200)      // If false (swipe not posted) then retry post block in 30seconds
                                    post_delay = 30000;
                            }
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    log.Info("Exception with swipe post: " + exception);
                }

                exitFlag = SwipePostReset.WaitOne(post_delay);

            } while (!exitFlag);
            log.Info("Closing thread");
        }

        public static Tuple<int, string> swipePoster()
        {
            log.Info("Starting swipe post");
            swipePostSuccess = false;

            var status = 0;
            string statusDescription = "";
            string responseContent = "";

            // Rewrites the static user_id in place with the pool ID and "222S" in front. The
            // prefix is added once per record because the thread reloads the field from the
            // database before each call.
            user_id = Properties.Settings.Default.pool_ID + "222S" + user_id;

            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://api.melviza.com/v2/dockActiveBand/" + Properties.Settings.Default.pool_ID))
            {
                request.Headers.UserAgent.ParseAdd("Docking Station");
                request.Headers.TryAddWithoutValidation("Accept-Charset", "UTF-8");
                request.Headers.TryAddWithoutValidation("ENCTYPE", "application/x-www-form-urlencoded");
                request.Headers.Authorization = MelvizaHttp.PoolAuth();

                // Texts not listed here, including an ordinary swipe, get code 1; for example,
                // "Band Timed Out" gives 3 and "Band Activation Failed" gives 6.
                var swipeCode = "1";
                if (swipe_text == "Band Redocked")
                    swipeCode = "2";
                else if (swipe_text == "Band Timed Out")
                    swipeCode = "3";
                else if (swipe_text == "Band Reset")
                    swipeCode = "4";
                else if (swipe_text == "No Bands Available")
                    swipeCode = "5";
                else if (swipe_text == "Band Activation Failed")
                    swipeCode = "6";

                var dockSerial = DockStatus.serial.ToString();

                var postData = "";

                // With an HID dock attached, the dock is identified by the first six bytes of
                // DockStatus.dockPeerAddress in hyphenated hex. In that case activeBandID is left
                // out, and the band details come from splitting band_id below.
                if (MainForm.HIDAttachedState)
                {
                    dockSerial = System.BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6);
                }

                postData += "serialNumber=" + dockSerial + "&";

                if (!MainForm.HIDAttachedState)
                    postData += "activeBandID=" + band_id + "&";

                postData += "activeBandUser=" + user_id + "&";

                // Milliseconds since the Unix epoch, taken from date_created; a swipe one second
                // after the epoch gives "1000". The double can have a fractional part.
                postData += "activeBandDate=" + ((date_created - new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Unspecified)).TotalMilliseconds).ToString() + "&";

                postData += "dockDatabaseId=" + session_data_id.ToString() + "&";

                postData += "activeBandCode=" + swipeCode + "&";
                postData += "activeBandText=" + swipe_text + "&";

                var jsonString = new JObject(
                      new JProperty("metaData", Platform.PlatformServices.System.QualifiedUserName()),
                      new JProperty("softwareVersion", Properties.Settings.Default.productVersion)
                  ).ToString();

                if (MainForm.HIDAttachedState)
                {
                    // band_id must have four colon-separated fields, read as serial, dock ID,
                    // version and times used (indexes 0, 1, 2 and 3). Any other shape sends 0 for
                    // all five fields, model included.
                    string[] parts = band_id.Split(':');

                    if (parts.Length == 4)
                    {
                        postData += "activeBandSerial=" + parts[0] + "&";
                        postData += "activeBandModel=cb08" + "&";
                        postData += "activeBandVersion=" + parts[2] + "&";
                        postData += "activeBandDockID=" + parts[1] + "&";
                        postData += "activeBandTimesUsed=" + parts[3] + "&";
                    }
                    else
                    {
                        postData += "activeBandSerial=" + 0 + "&";
                        postData += "activeBandModel=" + 0 + "&";
                        postData += "activeBandVersion=" + 0 + "&";
                        postData += "activeBandDockID=" + 0 + "&";
                        postData += "activeBandTimesUsed=" + 0 + "&";
                    }
                }



                // metaData is the last field, so it has no trailing '&', and its JSON text is
                // appended as it is.
                postData += "metaData=" + jsonString;
                // The replacement covers the whole body, so colons in the JSON, the band fields
                // and the dock id all become %3A.
                postData = postData.Replace(":", "%3A");
                // activeBandUser is masked with LogSafe.FormCard before the body is logged.
                log.Info("Swipe postData: " + LogSafe.FormCard(postData, "activeBandUser"));

                request.Content = new ByteArrayContent(new UTF8Encoding().GetBytes(postData));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // Uses a ten-second timeout. The result carries the status, reason, body and any
                // error; an error is logged, and the status branches below still run.
                var result = MelvizaHttp.Send(request, TimeSpan.FromMilliseconds(10000));
                status = result.StatusCode;
                statusDescription = result.Reason;
                responseContent = result.Body;

                if (result.Error != null)
                {
                    log.Info("SwipePosts exception: " + result.Error.ToString());
                }
                else if (status < 200 || status > 299)
                {
                    log.Info("SwipePosts Status code = " + status.ToString());
                    log.Info("SwipePosts Status description = " + statusDescription.ToString());
                    log.Info("SwipePosts Response = " + responseContent.ToString());
                }

                // Only a 200 marks the record posted in the database and clears
                // ApiActiveWristband.activeWristbandAPIDataReady.
                if (status == 200)
                {
                    swipePostSuccess = true;
                    log.Info("SwipePosts Status code = " + status.ToString());
                    log.Info("SwipePosts Status description = " + statusDescription.ToString());
                    log.Info("SwipePosts Response = " + responseContent.ToString());
                    DatabaseQueries.SetSwipeAsPosted(session_data_id);
                    ApiActiveWristband.activeWristbandAPIDataReady = false;
                }
                else if (status == 204)
                {
                    swipePostSuccess = false;
                    log.Info("SWIPE POST FAILED -  DOCK IS SET TO 0");
                }
                else if (status == 400)
                {
                    swipePostSuccess = false;
                    log.Info("SWIPE POST FAILED - FORMAT ERROR");
                    log.Info("SwipePosts Status code = " + status.ToString());
                    log.Info("SwipePosts Status description = " + statusDescription.ToString());
                    log.Info("SwipePosts Responce = " + responseContent.ToString());
                }
                else if (status == 401)
                {
                    swipePostSuccess = false;
                    log.Info("SWIPE POST FAILED - ACCESS TOKEN ERROR");
                }
                else if (status == 1)
                {
                    swipePostSuccess = false;
                    log.Info("* Swipe Post Waiting");
                }
                else
                {
                    // Every other status, including 201 and other 2xx codes, lands here. The swipe
                    // stays unposted, and the thread tries again after thirty seconds.
                    swipePostSuccess = false;
                    log.Info("SWIPE POST FAILED - ERROR UNKNOWN");
                }

                return new Tuple<int, string>(status, responseContent);
            }
        }
    }
}
