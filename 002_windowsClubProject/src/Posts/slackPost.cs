/*
 * Posts a staff alert to a Slack channel through the MELVIZA web API, which holds the Slack
 * connection. An alert (alert = true: unmatched or stalled swims, failed activations, port info)
 * is sent only while sendSlackMessages is set, and a debug message (alert = false: low disc,
 * duplicate instances, an oversized log) only while sendDebugSlackMessages is set. The body is
 * JSON {"channel", "text"}; any 2xx answer counts as sent, and a failure is only logged.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;

namespace windowsClubProject.Posts
{
    public static class slackPost
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(slackPost));

        public static void SendMessageToSlack(string message, bool alert, string channel)
        {
            if (alert ? !Properties.Settings.Default.sendSlackMessages : !Properties.Settings.Default.sendDebugSlackMessages)
            {
                log.Info("Slack message to " + channel + " not sent: " + (alert ? "sendSlackMessages" : "sendDebugSlackMessages") + " is off");
                return;
            }
            string json = new JObject(new JProperty("channel", channel), new JProperty("text", message)).ToString();
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://api.melviza.com/v2/dockSlackMessage/" + Properties.Settings.Default.pool_ID))
            {
                request.Headers.Authorization = MelvizaHttp.PoolAuth();
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                MelvizaHttp.Result result = MelvizaHttp.Send(request, MelvizaHttp.DefaultTimeout);
                if (result.Error == null && result.StatusCode >= 200 && result.StatusCode <= 299)
                {
                    log.Info("Slack message sent to " + channel);
                }
                else
                {
                    log.Info("Slack message to " + channel + " not sent: " + (result.Error?.Message ?? result.StatusCode + " " + result.Reason));
                }
            }
        }
    }
}
