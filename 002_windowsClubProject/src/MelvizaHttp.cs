/*
 * The one HTTP client that every web API call goes through. Client runs each request through
 * Platform.DockAuthHandler (the sign-in gate and the revoked-token check) and through the proxy
 * the user chose: the manual proxy (MainForm.proxyHost/proxyPort/proxyUsername/proxyPassword) when
 * manualProxy is set, the system's proxy when proxyServer is set, else none. The client is built
 * again whenever those settings differ from the ones it was built with. Send returns the status,
 * reason and body of one request and never throws; GetString fetches a body and throws
 * HttpRequestException for a failure or a non-2xx answer. PoolAuth gives the Basic authorization
 * with the pool id and DockAuth.Password().
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public static class MelvizaHttp
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MelvizaHttp));

        /// <summary>
        /// The time limit used by callers that have no limit of their own.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private static readonly object gate = new object();
        private static HttpClient client;
        private static (bool manual, bool system, string host, string port, string user, string password) builtFor;

        /// <summary>
        /// The shared client. It is built on first use and built again when the proxy settings have
        /// changed since, so a change made in the settings or setup window applies to the next call.
        /// </summary>
        public static HttpClient Client
        {
            get
            {
                var proxy = (Properties.Settings.Default.manualProxy, Properties.Settings.Default.proxyServer,
                    MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword);
                lock (gate)
                {
                    if (client == null || proxy != builtFor)
                    {
                        client = new HttpClient(new DockAuthHandler(NetworkHandler(proxy)));
                        builtFor = proxy;
                    }
                    return client;
                }
            }
        }

        private static SocketsHttpHandler NetworkHandler((bool manual, bool system, string host, string port, string user, string password) proxy)
        {
            var handler = new SocketsHttpHandler();
            if (proxy.manual && !string.IsNullOrEmpty(proxy.host))
            {
                // "10.0.0.1" and "8080" give http://10.0.0.1:8080.
                var webProxy = new WebProxy(string.IsNullOrEmpty(proxy.port) ? proxy.host : proxy.host + ":" + proxy.port);
                if (!string.IsNullOrEmpty(proxy.user))
                {
                    webProxy.Credentials = new NetworkCredential(proxy.user, proxy.password);
                }
                handler.Proxy = webProxy;
                log.Info("Web API calls go through the manual proxy " + webProxy.Address);
            }
            else if (proxy.system)
            {
                // UseProxy stays on with no Proxy given, so the system's proxy is used.
                log.Info("Web API calls go through the system's proxy");
            }
            else
            {
                handler.UseProxy = false;
                log.Info("Web API calls go out with no proxy");
            }
            return handler;
        }

        /// <summary>
        /// Basic authorization: the pool id as user name and DockAuth.Password() as password, read
        /// when it is called.
        /// </summary>
        public static AuthenticationHeaderValue PoolAuth()
        {
            string pair = Properties.Settings.Default.pool_ID + ":" + DockAuth.Password();
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
        }

        /// <summary>
        /// GETs url and returns the body ("" when empty). withToken adds PoolAuth; anonymous sends
        /// no authorization at all. A failure or an answer outside 2xx throws HttpRequestException,
        /// whose StatusCode is set only when the server answered.
        /// </summary>
        public static string GetString(string url, bool withToken = false, TimeSpan timeout = default, bool anonymous = false)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (withToken && !anonymous)
                {
                    request.Headers.Authorization = PoolAuth();
                }
                Result result = Send(request, timeout == default ? DefaultTimeout : timeout);
                if (result.Error != null)
                {
                    throw new HttpRequestException(result.Error.Message, result.Error);
                }
                if (result.StatusCode < 200 || result.StatusCode > 299)
                {
                    throw new HttpRequestException(result.StatusCode + " " + result.Reason, null, (HttpStatusCode)result.StatusCode);
                }
                return result.Body;
            }
        }

        /// <summary>
        /// Sends request and waits at most timeout. Never throws: a failure is returned in Error,
        /// with StatusCode 0 when no answer came. Reason and Body are never null.
        /// </summary>
        public static Result Send(HttpRequestMessage request, TimeSpan timeout)
        {
            var result = new Result();
            try
            {
                using (var cancel = new CancellationTokenSource(timeout))
                using (HttpResponseMessage response = Client.Send(request, cancel.Token))
                {
                    result.StatusCode = (int)response.StatusCode;
                    result.Reason = response.ReasonPhrase ?? "";
                    // Send reads the whole body before it returns, so this does not wait.
                    result.Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }
            return result;
        }

        /// <summary>
        /// What one request gave: StatusCode (0 for no answer), Reason, Body, and Error when it failed.
        /// </summary>
        public class Result
        {
            public int StatusCode { get; set; }
            public string Reason { get; set; } = "";
            public string Body { get; set; } = "";
            public Exception Error { get; set; }
        }
    }
}
