/*
 * Holds two static helpers. InvokeHttpRequest builds a request from a method, URI, header map and
 * byte body, sends it through MelvizaHttp.Send with its default timeout, and returns only whether
 * a 200 reply came back, logging errors rather than throwing. UrlEncode percent-encodes text byte
 * by byte from its UTF-8 form.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using log4net;

namespace windowsClubProject.Util
{
    public static class HttpHelpers
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only status 200 returns true, so any other success code counts as a failure.
        /// </summary>
        public static bool InvokeHttpRequest(Uri endpointUri, string httpMethod, IDictionary<string, string> headers, byte[] requestBody)
        {
            log.Info("requestBody length " + requestBody.Length);

            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(httpMethod), endpointUri))
            {
                request.Content = new ByteArrayContent(requestBody);

                foreach (var header in headers)
                {

                    //skip these 2
                    if (header.Key.Equals("host", StringComparison.OrdinalIgnoreCase)) continue;

                    if (header.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)) continue;

                    // Content-Type has to go on the content headers, because request headers
                    // reject content headers.
                    if (header.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else
                    {
                        // A header that cannot be added is dropped without any notice.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                log.Info("Check responce");

                MelvizaHttp.Result res = MelvizaHttp.Send(request, MelvizaHttp.DefaultTimeout);
                if (res.Error != null)
                {
                    log.Info(res.Error);
                    return false;
                }
                if (res.StatusCode != (int)HttpStatusCode.OK)
                {
                    log.Info($"HTTP call failed, status code: {res.StatusCode} {res.Reason}");
                    return false;
                }

                log.Info("HTTP call succeeded");
                if (!String.IsNullOrEmpty(res.Body))
                {
                    log.Info("Response body:" + res.Body);
                }
                return true;
            }
        }

        // url encode
        public static String UrlEncode(String data, Boolean isPath = false)
        {
            StringBuilder encoded = new StringBuilder(data.Length * 2);
            // Letters, digits and -_.~ pass through unchanged, and with isPath set, / and : also
            // stay literal.
            String unreservedChars = String.Concat(
                "abcdefghijklmnopqrstuvwxyz", 
                "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
                "0123456789",
                "-_.~",
                isPath ? "/:" : "");

            foreach (var b in System.Text.Encoding.UTF8.GetBytes(data))
            {
                // Every UTF-8 byte of 128 or more maps to a char outside the list, so it is always
                // escaped; for example "a b/é" without isPath gives "a%20b%2F%C3%A9".
                char symbol = (char)b;

                if (unreservedChars.IndexOf(symbol) != -1)
                {
                    encoded.Append(symbol);
                }
                else
                {
                    // Escapes use two uppercase hex digits per byte.
                    encoded.Append("%").Append(string.Format("{0:X2}", (int)symbol));
                }
            }
            return encoded.ToString();
        }
    }
}
