/*
 * Registers the dock with the cloud service using a licence key and email, sending the last twelve
 * characters of the MAC address. On HTTP 201 it stores the returned settings through
 * ApiConfig.ParseJson and then CommonFunctions.updatePoolSettingsJson. The caller gets the numeric
 * status, or 0 when no reply arrived.
 */
using System.Net;
using System.Threading.Tasks;

namespace windowsClubProject
{
    public class ApiRegister
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Registers this dock with the licence key and email and stores the response settings.
        // Returns the HTTP status (201 on success), or 0 when no request was made at all (no internet)
        // or it could not get a response.
        public static async Task<int> ApiRegisterAsync(string licenceKey, string registerEmail)
        {
            var code = 0;
            // When InternetTest.internetResult is false, no request is made and 0 is returned.
            if (InternetTest.internetResult)
            {
                try
                {
                    var uri = "";
                    var macAddress = ApiHealthPost.GetMacAddress();
                    // Longer values keep only their last twelve characters, so a
                    // seventeen-character value is cut to its final twelve; shorter values are
                    // sent whole.
                    if (macAddress.Length >= 12)
                    {
                        macAddress = macAddress.Substring(macAddress.Length - 12);
                    }

                    // MAC and email are URL-encoded query values; the licence key goes into the
                    // path as given.
                    var pathQuery = "macAddress=" + WebUtility.UrlEncode(macAddress) + "&email=" + WebUtility.UrlEncode(registerEmail);
                    uri = "https://api.melviza.com/pools/register/" + licenceKey + "?" + pathQuery;

                    // If the timeout cancels the request, the exception lands in the general catch
                    // and code stays 0.
                    using var timeout = new System.Threading.CancellationTokenSource(MelvizaHttp.DefaultTimeout);
                    using var response = await MelvizaHttp.Client.PostAsync(uri, content: null, timeout.Token);
                    var responseText = await response.Content.ReadAsStringAsync();

                    // The licence key is masked with LogSafe.Card before the address is logged.
                    // The accessToken and healthPostApiKey fields are likewise masked in the
                    // logged result below.
                    log.Info("API address: " + uri.Replace(licenceKey, LogSafe.Card(licenceKey)));
                    log.Info("register API response: " + response);
                    // Recorded before any check, so the caller sees every status, not just 201.
                    code = (int)response.StatusCode;
                    if (response.StatusCode == HttpStatusCode.Created & response != null)
                    {
                        log.Info("register API Result: " + LogSafe.Json(responseText, "accessToken", "healthPostApiKey"));

                        // Settings are stored only on a 201: the body is parsed first, then the
                        // pool settings file is updated.
                        ApiConfig.ParseJson(responseText);
                        CommonFunctions.updatePoolSettingsJson();
                    }
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        log.Info("SERVER IS DOWN/NOT AVAILABLE: " + response.ReasonPhrase);
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.Info("SOMETHING IS WRONG WITH THE REQUEST: " + response.ReasonPhrase);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        log.Info("ERROR WITH LICENCE KEY EITHER INCORRECT OR EXPIRED: " + response.ReasonPhrase);
                    }
                }
                catch (WebException e)
                {
                    log.Info("A WebException has been caught when trying to look up register API details");
                    log.Info(e.ToString());
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        log.Info("The server returned protocol error when trying to look up register API details");
                        var response = (HttpWebResponse)e.Response;
                        log.Info(((int)response.StatusCode).ToString() + " - " + response.StatusCode.ToString());
                    }
                }
                catch (System.Exception exception)
                {
                    log.Info(exception.ToString());
                }
            }
            else
            {
                LogLevels.InfoEvery(log, "skipped register API get", System.TimeSpan.FromMinutes(10), "Skipped register API get: " + CommonFunctions.NotReadyReason());
            }

            return code;
        }
    }
}
