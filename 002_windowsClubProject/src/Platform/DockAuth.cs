/*
 * Signs the docking station in to the timing API through the operator's web browser, and decides
 * for every API call which password is sent and whether the call goes out at all. SignInAsync runs
 * the browser flow: it makes a PKCE secret, opens the authorize page, waits on a loopback listener
 * for the redirect, and then ExchangeAsync trades the one-time code for a token and saves it.
 * DockAuthHandler sits in the HTTP pipeline. It asks Blocks before each send and passes every
 * answer to Inspect, which calls Refused to drop a token the API no longer accepts. All state is
 * kept in Settings.Default plus the signingIn flag, and Changed tells the screen to redraw after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using windowsClubProject.Properties;

namespace windowsClubProject.Platform
{
    /// <summary>
    /// Signs the docking station (master tower) in to the MELVIZA API, so that API calls use a dock
    /// access token instead of the pool access token.
    /// <list type="bullet">
    /// <item><description>
    /// The operator signs in with OAuth 2.0 PKCE: the app opens the API's /v2/dockAuth/authorize page
    /// in the normal web browser, and the browser comes back to a listener on 127.0.0.1 with a one-time
    /// code, which this class trades for a token bound to the docking station's serial number.
    /// </description></item>
    /// <item><description>
    /// When MELVIZA answers a call made with the dock token with 401 and
    /// X-Melviza-Dock-Auth-Error: dock_token_revoked (or dock_token_invalid), the token is dropped and
    /// calls to the API are held back until an operator signs the docking station in again.
    /// Only /v2/dockAuth/*, /pools/register* and /test/* are still sent then.
    /// </description></item>
    /// </list>
    /// </summary>
    public static class DockAuth
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DockAuth));

        /// <summary>
        /// Response header in which MELVIZA names a dock-auth error.
        /// </summary>
        public const string ErrorHeader = "X-Melviza-Dock-Auth-Error";

        /// <summary>
        /// 1 while a sign-in is running and 0 otherwise; it is changed only through
        /// Interlocked.Exchange in SignInAsync, so a second sign-in cannot start while one is
        /// waiting.
        /// </summary>
        private static int signingIn;

        /// <summary>True while a sign-in is waiting for the operator to finish in the web browser.</summary>
        public static bool SigningIn { get => Volatile.Read(ref signingIn) == 1; }

        /// <summary>
        /// Raised when the sign-in state changes, so the screen can redraw.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Read afresh on each access, so the properties below see whatever the last Save stored.
        /// </summary>
        private static Settings S { get => Settings.Default; }

        /// <summary>
        /// An empty or null dockToken counts as no token; Refused clears the token by writing an
        /// empty string.
        /// </summary>
        public static bool HasToken { get => !string.IsNullOrEmpty(S.dockToken); }

        public static bool SignInNeeded
        {
            // A successful exchange sets dockAuthOnly, so once a station has signed in, losing its
            // token means a new sign-in is needed instead of a return to the pool token.
            get => S.dockSignInNeeded || (S.dockAuthOnly && !HasToken);
        }

        /// <summary>
        /// The API password for every call to MELVIZA: the station's own token when it is signed in,
        /// otherwise the pool access token. Read when the call is made.
        /// </summary>
        public static string Password()
        {
            if (HasToken)
            {
                return S.dockToken;
            }

            // Without a dock token the pool access token is used, unless only dock sign-in is allowed.
            return S.dockAuthOnly ? "" : S.access_Token;
        }

        /// <summary>For the screen: pool, signInNeeded, or dock.</summary>
        public static string Mode
        {
            get
            {
                // Checked before HasToken, so a station whose token was refused reports
                // signInNeeded and not pool.
                if (SignInNeeded)
                {
                    return "signInNeeded";
                }
                else if (!HasToken)
                {
                    return "pool";
                }
                return "dock";
            }
        }

        /// <summary>One line for the screen: what the API calls are signed as.</summary>
        public static string StatusText()
        {
            // The checks run in order of urgency: a sign-in in progress hides every other state,
            // and a refused token is reported before a station that was never signed in.
            if (SigningIn)
            {
                return "Waiting for an operator to sign in in the web browser...";
            }
            if (S.dockSignInNeeded)
            {
                return "Needs signing in: MELVIZA no longer accepts this docking station's token";
            }
            if (SignInNeeded)
            {
                return "Not signed in yet: an operator needs to sign this docking station in";
            }
            if (HasToken)
            {
                // The date is shown only when one was stored; DateTime.MinValue means none was,
                // and the UTC date is shown in local time.
                return "Signed in: docking station " + S.dockTokenSerial + ", token " + S.dockTokenId +
                    (S.dockTokenDate > DateTime.MinValue ? ", " + S.dockTokenDate.ToLocalTime().ToString("d MMM yyyy HH:mm") : "");
            }
            return "Not signed in: using the pool's access token";
        }

        /// <summary>
        /// True when this call should NOT be sent while the docking station needs signing in: anything
        /// to the MELVIZA API except the calls needed to sign in again.
        /// </summary>
        internal static bool Blocks(HttpRequestMessage request)
        {
            // Nothing is held while no sign-in is needed, and a request without a URI cannot be
            // matched to the API host.
            if (!SignInNeeded || request.RequestUri == null)
            {
                return false;
            }
            // Calls to any other host are always sent, even while sign-in is needed.
            if (!IsApiHost(request.RequestUri))
            {
                return false;
            }
            string path = request.RequestUri.AbsolutePath;
            // Only the sign-in, registration and test paths get through, so "/v2/dockAuth/token"
            // is sent while "/pools/5/swims" is held. The prefixes are matched without regard to
            // case.
            return !path.StartsWith("/v2/dockAuth/", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("/pools/register", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("/test/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Look at a response: a 401/403 that names a dock-auth error. A 403 is logged. A 401 with
        /// dock_token_revoked or dock_token_invalid on a call that used the dock token means MELVIZA no
        /// longer accepts this device's token, so we stop using it.
        /// </summary>
        internal static void Inspect(HttpRequestMessage request, HttpResponseMessage response)
        {
            // Only a 401 or 403 can carry a dock-auth error; all other answers are left alone.
            if (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden)
            {
                return;
            }
            if (!response.Headers.TryGetValues(ErrorHeader, out var values))
            {
                return;
            }
            // Several header values are joined with commas, so the Contains checks below find an
            // error code wherever it appears.
            string error = string.Join(",", values);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // A 403 is only logged, with the token's serial and the current master tower's
                // serial side by side; it never clears the token.
                LogLevels.InfoEvery(log, "dock auth 403", TimeSpan.FromMinutes(10), "MELVIZA refused a call for another pool or tower (" + error + "): " + request.RequestUri?.AbsolutePath +
                    ". The token is for tower " + S.dockTokenSerial + ", the master tower now is " + CommonFunctions.GetDockSerial());
                return;
            }
            // A 401 to a call made with the pool token says nothing about the dock token, so it is
            // ignored.
            if (!UsedDockToken(request))
            {
                return;
            }
            if (error.Contains("dock_token_revoked") || error.Contains("dock_token_invalid"))
            {
                Refused(error);
            }
        }

        private static bool IsApiHost(Uri uri)
        {
            // ApiBase is parsed again on every call, so a changed ApiBase applies at once. Only
            // the host is compared, not the scheme or port.
            return uri.Host.Equals(new Uri(ApiBase).Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the call was sent with a dock token: Basic authorization whose password starts with "stdk_".
        /// </summary>
        private static bool UsedDockToken(HttpRequestMessage request)
        {
            AuthenticationHeaderValue auth = request.Headers.Authorization;
            // Only Basic authorization carries the password in a form that can be checked here.
            if (auth == null || auth.Scheme != "Basic" || auth.Parameter == null)
            {
                return false;
            }
            try
            {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter));
                int colon = decoded.IndexOf(':');
                // The password is whatever follows the first colon. For example, "pool12:stdk_ab"
                // gives "stdk_ab", which counts as a dock token, while "pool12:xyz" does not.
                return colon >= 0 && decoded.Substring(colon + 1).StartsWith("stdk_", StringComparison.Ordinal);
            }
            catch
            {
                // A parameter that is not valid Base64 is treated as not using the dock token.
                return false;
            }
        }

        /// <summary>
        /// MELVIZA refused the dock token: drop it and mark the docking station as needing a new sign-in.
        /// </summary>
        private static void Refused(string error)
        {
            // The lock makes concurrent refusals run one at a time. The check inside it means only
            // the first refusal logs, clears the token and saves; the later ones return at once.
            lock (typeof(DockAuth))
            {
                if (!HasToken && SignInNeeded)
                {
                    return;
                }
                log.Error("MELVIZA refused this docking station's token (" + error + "): it has been deleted, and calls to the MELVIZA API stop until an operator signs the docking station in again");
                S.dockToken = "";
                S.dockSignInNeeded = true;
                S.Save();
            }
            // Changed is raised outside the lock, so handlers that read the state again do not run
            // while the lock is held.
            Changed?.Invoke();
        }

        /// <summary>
        /// Check the stored token, once at startup, and log whether MELVIZA accepts it.
        /// Nothing is changed here; a check that could not be made is tried again at the next start.
        /// </summary>
        public static void CheckToken()
        {
            if (!HasToken)
            {
                return;
            }
            // The check runs on the calling thread and blocks it for up to the 30-second timeout
            // given to Send.
            using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + "/v2/dockAuth/token");
            request.Headers.Authorization = MelvizaHttp.PoolAuth();
            var result = MelvizaHttp.Send(request, TimeSpan.FromSeconds(30));
            // The fields of a 200 body are only logged. A body that cannot be parsed still counts
            // as accepted, and the short message is logged instead.
            if (result.StatusCode == 200)
            {
                try
                {
                    JObject body = JObject.Parse(result.Body);
                    log.Info("Docking station token accepted: token " + (string)body["tokenId"] + ", tower " + (string)body["dockSerial"] + ", pool " + (string)body["poolId"]);
                }
                catch
                {
                    log.Info("Docking station token accepted");
                }
                return;
            }
            if (result.StatusCode == 401)
            {
                log.Info("Docking station token check: 401 " + result.Reason);
                return;
            }
            // Any other status, or no answer at all, is only logged; the stored token and the
            // sign-in flags stay as they are.
            log.Info("Could not check the docking station token now (" + (result.Error?.Message ?? result.StatusCode + " " + result.Reason) + "); trying again at the next start");
        }

        /// <summary>
        /// Sign the docking station in through the web browser. Returns when done:
        /// <list type="bullet">
        /// <item><description>opens the sign-in page in the web browser,</description></item>
        /// <item><description>waits for the callback,</description></item>
        /// <item><description>checks its state,</description></item>
        /// <item><description>trades the code for a token.</description></item>
        /// </list>
        /// </summary>
        public static async Task<SignInResult> SignInAsync(CancellationToken cancel = default)
        {
            // Exchange returns the old value, so only the caller that changed 0 to 1 goes on. This
            // return comes before the try block so that the finally block cannot reset a flag
            // owned by the sign-in already running.
            if (Interlocked.Exchange(ref signingIn, 1) == 1)
            {
                return Fail("A sign-in is already waiting in the web browser.");
            }
            Changed?.Invoke();
            try
            {
                string poolId = S.pool_ID;
                string serial = CommonFunctions.GetDockSerial();
                // A pool id of "0" is treated the same as a missing one: the pool is not
                // registered.
                if (string.IsNullOrEmpty(poolId) || poolId == "0")
                {
                    return Fail("Register the pool with its licence key first.");
                }
                // "0" and the all-zero MAC-style serial mean that no master tower was found.
                if (string.IsNullOrEmpty(serial) || serial == "0" || serial == "00-00-00-00-00-00")
                {
                    return Fail("Connect the docking station (the master tower) first: it is identified by its serial number.");
                }

                // PKCE (RFC 7636): a one-time secret for this sign-in, and a fingerprint of it that
                // the API sees first (it only gets the secret back when the app trades the code).
                string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
                // S256 challenge: 32 random bytes give a 43-character verifier, whose SHA-256 hash
                // is encoded the same way into a 43-character challenge. The verifier itself is
                // sent only during the code exchange.
                string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
                // 24 random bytes give a 32-character state with no padding. WaitForBrowserAsync
                // accepts only a callback that carries this exact value back.
                string stateToken = Base64Url(RandomNumberGenerator.GetBytes(24));

                // The loopback listener: a port the OS picks, reachable only from this PC.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 lets the operating system pick a free port, which is then built into the
                // redirect address.
                listener.Start();
                try
                {
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // The redirect must match the one sent later in the token exchange, so the
                    // same string is passed to ExchangeAsync.
                    string redirect = "http://127.0.0.1:" + port + "/cb";

                    // Every value is escaped because the redirect address and the Base64url values
                    // go into the query string.
                    string url = ApiBase + "/v2/dockAuth/authorize?pool_id=" + Uri.EscapeDataString(poolId) +
                        "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                        "&state=" + Uri.EscapeDataString(stateToken) +
                        "&code_challenge=" + Uri.EscapeDataString(challenge) + "&code_challenge_method=S256" +
                        "&dock_serial=" + Uri.EscapeDataString(serial);
                    log.Info("Docking station sign-in started for tower " + serial + " at pool " + poolId + ", waiting on port " + port);
                    OpenBrowser(url);

                    // The linked source ends the wait when either the caller cancels or
                    // BrowserTimeout passes; WaitForBrowserAsync then returns null.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    timeout.CancelAfter(BrowserTimeout);
                    var callback = await WaitForBrowserAsync(listener, stateToken, timeout.Token).ConfigureAwait(false);
                    if (callback == null)
                    {
                        return Fail("No answer from the web browser within 10 minutes. If the sign-in page showed an error, contact MELVIZA support.");
                    }
                    // The browser came back with an error parameter, so no code can be traded.
                    // access_denied gets its own message for the operator.
                    if (callback.TryGetValue("error", out var browserError))
                    {
                        log.Info("Docking station sign-in not allowed: " + browserError);
                        return Fail(browserError == "access_denied"
                            ? "The operator did not allow this docking station."
                            : "The sign-in failed (" + browserError + ").");
                    }
                    // A callback with neither code nor error makes this lookup throw, and the
                    // outer catch turns that into a failed sign-in.
                    return await ExchangeAsync(callback["code"], verifier, redirect, serial).ConfigureAwait(false);
                }
                finally
                {
                    // The listener is stopped on every path, so the loopback port is released even
                    // when the exchange throws.
                    listener.Stop();
                }
            }
            catch (Exception ex)
            {
                log.Error("Docking station sign-in failed: " + ex);
                return Fail("The sign-in failed: " + ex.Message);
            }
            finally
            {
                // Runs after every return inside the try block, so the flag is cleared and the
                // screen redrawn whether the sign-in worked or not.
                Interlocked.Exchange(ref signingIn, 0);
                Changed?.Invoke();
            }
        }

        // ------------------------------------------------------------------ the loopback listener

        /// <summary>
        /// Wait for MELVIZA to redirect the browser back ("/cb?code=...&amp;state=...").
        /// Favicon and stray requests are answered and ignored; a wrong state is refused.
        /// </summary>
        private static async Task<Dictionary<string,string>> WaitForBrowserAsync(TcpListener listener, string state, CancellationToken cancel)
        {
            // Connections are handled one at a time until a valid callback arrives or the token is
            // cancelled.
            while (!cancel.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // Cancelling while waiting for a connection throws OperationCanceledException,
                    // which is turned into the null that means timeout.
                    client = await listener.AcceptTcpClientAsync(cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                using (client)
                {
                    // Limits the blocking read in ReadRequestTarget to five seconds, so a client
                    // that connects and sends nothing cannot stall the loop for long.
                    client.ReceiveTimeout = 5000;
                    var stream = client.GetStream();
                    string target = ReadRequestTarget(stream);
                    // Anything other than a GET to /cb, such as a favicon request, gets a 404, and
                    // the wait goes on.
                    if (target == null || !target.StartsWith("/cb", StringComparison.Ordinal))
                    {
                        Respond(stream, 404, "Not found");
                        continue;
                    }
                    var query = ParseQuery(target);
                    // A callback whose state is missing or differs is refused with a 400 and the
                    // wait goes on. Only the matching state ends the loop.
                    if (!query.TryGetValue("state", out var got) || got != state)
                    {
                        log.Warn("Docking station sign-in: ignored a reply with the wrong state");
                        Respond(stream, 400, "This sign-in link is out of date. Start the sign-in again from Club MELVIZA.");
                        continue;
                    }
                    // The page tells the operator whether a code arrived. Either way the query is
                    // returned, so the caller can read an error parameter.
                    Respond(stream, 200, query.ContainsKey("code")
                        ? "Club MELVIZA: the docking station is being signed in. You can close this window."
                        : "Club MELVIZA: the docking station was not signed in. You can close this window.");
                    return query;
                }
            }
            return null;
        }

        private static string ReadRequestTarget(NetworkStream stream)
        {
            // Just the request line; headers and body are not needed.
            try
            {
                // At most 8192 bytes are read. Reading stops at the blank line that ends the
                // headers, at the end of the stream, or when the buffer is full.
                byte[] buffer = new byte[8192];
                int n = 0;
                while (n < buffer.Length)
                {
                    int read = stream.Read(buffer, n, buffer.Length - n);
                    if (read <= 0)
                    {
                        break;
                    }
                    n += read;
                    if (Encoding.ASCII.GetString(buffer, 0, n).Contains("\r\n\r\n"))
                    {
                        break;
                    }
                }
                // The first line of "GET /cb?code=x&state=y HTTP/1.1" splits into three parts, and
                // the second part, "/cb?code=x&state=y", is returned. Any method other than GET,
                // or a read timeout, gives null.
                string[] request = Encoding.ASCII.GetString(buffer, 0, n).Split("\r\n")[0].Split(' ');
                return request.Length >= 2 && request[0] == "GET" ? request[1] : null;
            }
            catch
            {
                return null;
            }
        }

        private static void Respond(NetworkStream stream, int status, string message)
        {
            try
            {
                string text = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Club MELVIZA</title></head>" +
                    "<body style=\"font-family:sans-serif;padding:40px\"><p>" + WebUtility.HtmlEncode(message) +
                    "</p></body></html>";
                byte[] body = Encoding.UTF8.GetBytes(text);
                // Only 200, 404 and 400 are sent, so every status other than 200 and 404 is given
                // the Bad Request reason.
                string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request";
                // Content-Length is the UTF-8 byte count of the body, and Connection: close
                // matches the client being disposed right after this write.
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason +
                    "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length +
                    "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                stream.Write(header);
                stream.Write(body);
            }
            catch
            {
                // The browser may already have gone; the sign-in does not depend on seeing the page.
            }
        }

        private static Dictionary<string,string> ParseQuery(string target)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            int q = target.IndexOf('?');
            if (q < 0)
            {
                return values;
            }
            // Empty pairs from "&&" are skipped, and a later duplicate key overwrites an earlier
            // one.
            foreach (string part in target.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // '+' becomes a space before unescaping, so "a+b%2Bc" decodes to "a b+c". A part
                // with no '=' is stored with an empty value.
                string key = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                values[key] = value;
            }
            return values;
        }

        // ------------------------------------------------------------------ the code exchange

        /// <summary>
        /// Trade the one-time code for the docking station's token and store it. A 503 or no answer
        /// is tried up to four times, five seconds apart.
        /// </summary>
        private static async Task<SignInResult> ExchangeAsync(string code, string verifier, string redirect, string serial)
        {
            // Counts tries: a 503 or no answer is retried after tries 1, 2 and 3, so there are at
            // most four sends and three waits of 5 seconds.
            int attempt = 1;
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/v2/dockAuth/token");
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["code"] = code,
                    ["code_verifier"] = verifier,
                    ["redirect_uri"] = redirect,
                });
                // MelvizaHttp.Send is called inside Task.Run so that the synchronous send is not
                // waited on inline by the async caller.
                var result = await Task.Run(() => MelvizaHttp.Send(request, TimeSpan.FromSeconds(30))).ConfigureAwait(false);
                if (result.StatusCode == 200)
                {
                    // A 200 body that is not JSON throws here, and the catch in SignInAsync
                    // reports the sign-in as failed.
                    JObject body = JObject.Parse(result.Body);
                    string token = (string)body["accessToken"];
                    if (string.IsNullOrEmpty(token))
                    {
                        return Fail("MELVIZA's reply had no token.");
                    }
                    string poolId = (string)body["poolId"];
                    // A different pool id is only logged; the token is still saved.
                    if (!string.IsNullOrEmpty(poolId) && poolId != S.pool_ID)
                    {
                        log.Warn("The token is for pool " + poolId + ", but this PC is set to pool " + S.pool_ID);
                    }
                    S.dockToken = token;
                    // The serial and token id fall back to the requested serial and 0 when the
                    // reply leaves them out.
                    S.dockTokenSerial = (string)body["dockSerial"] ?? serial;
                    S.dockTokenId = (int?)body["tokenId"] ?? 0;
                    S.dockTokenDate = DateTime.UtcNow;
                    // Clears a refusal from before and sets dockAuthOnly, so from now on a missing
                    // token means a new sign-in and not the pool token.
                    S.dockSignInNeeded = false;
                    S.dockAuthOnly = true;
                    S.Save();
                    log.Info("Docking station signed in: tower " + S.dockTokenSerial + ", pool " + poolId + " (" + (string)body["poolName"] + "), token " + S.dockTokenId);
                    return new SignInResult { Ok = true, Message = "The docking station is signed in." };
                }

                // Reads the API's "error" field for the log and the messages below; it is null
                // when the body is not JSON or has no such field.
                string errorCode = ErrorCode(result.Body);
                // Logs the transport error or the status, plus at most 300 characters of the body.
                log.Info("Docking station sign-in: token exchange " + (result.Error?.Message ?? result.StatusCode + " " + result.Reason) +
                    (errorCode != null ? " (" + errorCode + ")" : "") + (result.StatusCode != 200 && result.Body.Length > 0 ? ": " + (result.Body.Length > 300 ? result.Body.Substring(0, 300) : result.Body) : ""));
                // 503 and status 0, which here means no answer came, are the only retried cases.
                // On the fourth try they fall through to the messages below.
                if (result.StatusCode == 503 || result.StatusCode == 0)
                {
                    if (attempt < 4)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        attempt++;
                        continue;
                    }
                }
                // A 400 means the API refused the code or verifier, and trying the same code again
                // will not help.
                if (result.StatusCode == 400)
                {
                    return Fail("MELVIZA did not accept the sign-in (" + (errorCode ?? "400") + "). Please start it again; if it keeps failing, contact MELVIZA support.");
                }
                if (result.StatusCode == 0)
                {
                    return Fail("Couldn't reach MELVIZA to finish the sign-in. Please check the internet connection and try again.");
                }
                return Fail("MELVIZA couldn't finish the sign-in (" + result.StatusCode + (errorCode != null ? " " + errorCode : "") + "). Please try again later; if it keeps failing, contact MELVIZA support.");
            }
        }

        private static string ErrorCode(string body)
        {
            try
            {
                // For example, {"error":"x"} gives "x". A body that is not JSON makes Parse throw,
                // which gives null.
                return (string)JObject.Parse(body)["error"];
            }
            catch
            {
                return null;
            }
        }

        private static SignInResult Fail(string message)
            => new SignInResult { Ok = false, Message = message };

        /// <summary>
        /// Base64url without padding: '+' and '/' become '-' and '_', and the trailing '=' is
        /// dropped, so 32 bytes give 43 characters.
        /// </summary>
        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// MELVIZA API base URL.
        /// </summary>
        public static string ApiBase = "https://api.melviza.example";

        /// <summary>
        /// How long SignInAsync waits for the browser to come back.
        /// </summary>
        private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Opens the sign-in link in the operator's normal web browser.
        /// </summary>
        public static Action<string> OpenBrowser = PlatformServices.OpenWebLink;

        /// <summary>
        /// The outcome shown to the operator: Ok, and a message written for the screen.
        /// </summary>
        public sealed class SignInResult
        {
            public bool Ok;
            public string Message;
        }
    }

    /// <summary>
    /// Attached to the API clients: holds back calls while the docking station needs signing in
    /// (<see cref="DockAuth.Blocks"/>) and looks at every answer for dock-auth errors
    /// (<see cref="DockAuth.Inspect"/>).
    /// </summary>
    internal sealed class DockAuthHandler : DelegatingHandler
    {
        public DockAuthHandler(HttpMessageHandler inner) : base(inner)
        {
        }

        /// <summary>
        /// A held call never reaches the network and is returned before Inspect, so it cannot
        /// trigger Refused.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (DockAuth.Blocks(request))
            {
                return Held(request);
            }
            var response = await base.SendAsync(request, cancellationToken);
            DockAuth.Inspect(request, response);
            return response;
        }

        /// <summary>
        /// The synchronous path follows the same order as SendAsync: Blocks first, then the send,
        /// then Inspect.
        /// </summary>
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (DockAuth.Blocks(request))
            {
                return Held(request);
            }
            var response = base.Send(request, cancellationToken);
            DockAuth.Inspect(request, response);
            return response;
        }

        /// <summary>
        /// The 401 is built locally, with an empty body and no dock-auth header, and only its
        /// reason phrase says why the call was not sent.
        /// </summary>
        private static HttpResponseMessage Held(HttpRequestMessage request)
            => new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                RequestMessage = request,
                ReasonPhrase = "Not sent: the docking station needs signing in",
                Content = new StringContent(""),
            };
    }
}
