/*
 * Tracks whether the dock can reach its web services. CheckInternetStatusThread runs on its own
 * thread and calls CheckInternetState every 10 seconds. That call sets the shared internetResult
 * flag, which is then pushed to MainForm as an icon code, until CheckInternetReset is set.
 * CheckEndpoints probes every service host in parallel and returns a pass/fail line per host.
 * PingHost only tests whether a TCP connection to port 443 of the web host opens within 5 seconds.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using windowsClubProject.Platform;
using windowsClubProject.ResxFiles;

namespace windowsClubProject
{
    public class InternetTest
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Setting this event ends the status loop. The loop's WaitOne is also its sleep, so a set
        /// wakes the thread at once rather than after the full 10 seconds.
        /// </summary>
        public static System.Threading.ManualResetEvent CheckInternetReset = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Written by CheckInternetState and read by the status loop. It stays false until the
        /// first check has finished.
        /// </summary>
        public static bool internetResult = false;
        /// <summary>
        /// The status loop clears this only after a complete check that began while it was set.
        /// </summary>
        public static bool waitingForResult = false;

        public static void CheckInternetStatusThread()
        {
            int sleepTime;
            do
            {
                sleepTime = 1000;
                // The flag is sampled before the check. A flag set while a check is already
                // running is therefore cleared only after the following full check.
                bool wasWaiting = waitingForResult;
                CheckInternetState();
                if (wasWaiting) { waitingForResult = false; }

                // The icon code is 2 when online and 0 when offline.
                int imageCode = 0;
                if (internetResult) { imageCode = 2; }
                MainForm.RequestUpdateInternetImage(imageCode);

                if (internetResult)
                { 
                    sleepTime = 10000;
                }
                else
                {
                    sleepTime = 10000;
                }

            } while (!CheckInternetReset.WaitOne(sleepTime));
            log.Info("Closing thread");
        }

        public static void CheckInternetState()
        {
            try
            {
                // The body is read line by line, and each line overwrites internetResult, so the
                // last line decides the result. An empty body leaves the previous value unchanged.
                System.IO.StringReader stringReader = new System.IO.StringReader(MelvizaHttp.GetString("https://api.melviza.com/test/connection", false, MelvizaHttp.DefaultTimeout));
                var line = stringReader.ReadLine();
                while (line != null)
                {
                    if (line == "Connection to MELVIZA Web API is OK")
                    {
                        internetResult = true;
                        LogLevels.InfoOnChange(log, "internet", "Connection to MELVIZA Web API is ok");
                    }
                    else
                    {
                        internetResult = false;
                    }
                    line = stringReader.ReadLine();
                }

                stringReader.Close();
            }
            catch (HttpRequestException ex)
            {
                // Resets the "internet" key that InfoOnChange uses above.
                LogLevels.ResetOnChange("internet");
                internetResult = false;
                log.Info("A WebException has been caught when tring to connect to MELVIZA Web API.");
                log.Info(ex.ToString());

                // StatusCode is set only when the server actually answered. A DNS or connection
                // failure leaves it null, so only the general message is logged.
                if (ex.StatusCode.HasValue)
                {
                    log.Info("The server returned protocol error when tring to connect to MELVIZA Web API");
                    log.Info(((int)ex.StatusCode.Value).ToString() + " - " + ex.StatusCode.ToString());
                }
            }
        }

        // Checks each host the dock depends on and returns a multi-line summary
        // (passed / failed per host), each probe on its own task. Per host:
        //   - api.melviza.com            checked for the connection response
        //   - dock/processing/static     any HTTP response at all is a pass
        //   - updates                    the UpdateNotice repository URL when one is
        //                                configured, otherwise the legacy pilot.json endpoint
        public static string CheckEndpoints()
        {
            // When a repository URL is configured, its trailing slash is trimmed before the
            // Release path is added. A value ending in /repo/ becomes
            // .../repo/dists/stable/Release with no doubled slash.
            string repositoryUrl = UpdateNotice.RepositoryUrl();
            (string Label, string Url, Func<MelvizaHttp.Result, bool> Pass)[] checks =
            {
                ("api.melviza.com", "https://api.melviza.com/test/connection",
                    r => r.StatusCode == 200 && r.Body.Contains("Connection to MELVIZA Web API is OK")),
                ("dock.melviza.com", "https://dock.melviza.com/", Answered),
                ("processing.melviza.com", "https://processing.melviza.com/", Answered),
                ("static.melviza.com", "https://static.melviza.com/", Answered),
                repositoryUrl != null
                    ? ("Updates (static.melviza.com)", repositoryUrl.TrimEnd('/') + "/dists/stable/Release",
                        r => r.StatusCode == 200)
                    : ("Updates (static.melviza.com)", "https://static.melviza.com/club-windows-4e28a588f5/pilot.json",
                        r => r.StatusCode == 200),
            };

            var tasks = new Task<string>[checks.Length];
            for (int i = 0; i < checks.Length; i++)
            {
                // Copying the element here gives each task its own check. A lambda that captured i
                // would read it after the loop had moved on.
                var check = checks[i];
                tasks[i] = Task.Run(() =>
                {
                    using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, check.Url))
                    {
                        var result = MelvizaHttp.Send(request, TimeSpan.FromSeconds(6));
                        // Pass is consulted only when the request itself succeeded. On a transport
                        // error the host fails, and the error message is logged in place of the
                        // status.
                        bool passed = result.Error == null && check.Pass(result);
                        string detail = result.Error != null
                            ? result.Error.Message
                            : result.StatusCode + " " + result.Reason;
                        log.Info("Connection test " + check.Label + ": " + (passed ? "passed" : "FAILED") + " (" + detail + ")");
                        return check.Label + ": " + (passed ? GlobalStrings.PassedText : GlobalStrings.FailedText);
                    }
                });
            }
            // The probes run at the same time with a 6-second limit each, so this blocks for about
            // the slowest probe rather than the sum. Lines come out in the order of checks, not in
            // completion order.
            Task.WaitAll(tasks);
            return string.Join(Environment.NewLine, Array.ConvertAll(tasks, t => t.Result));
        }

        /// <summary>
        /// Any status above 0 counts as an answer, so 404 or 500 still passes.
        /// </summary>
        private static bool Answered(MelvizaHttp.Result result)
        {
            return result.StatusCode > 0;
        }

        public static bool PingHost()
        {
            bool pingable = false;
            try
            {
                using TcpClient tcpClient = new TcpClient();
                // Returns true only if the connect finishes within 5 seconds. A refused connection
                // surfaces as a SocketException from EndConnect and returns false. After a timeout
                // EndConnect is skipped, and disposing the client abandons the attempt.
                var asyncResult = tcpClient.BeginConnect("www.melviza.com", 443, null, null);
                pingable = asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)); // 5-second timeout
                if (pingable) { tcpClient.EndConnect(asyncResult); }
                return pingable;
            }
            catch (SocketException e)
            {
                LogLevels.ResetOnChange("internet");
                log.Info("Error pinging host: www.melviza.com" + e);
                return false;
            }
        }

    }
}
