/*
 * Stand-in for the club web API itself (the endpoints of shared/notes/hosts.md §2.1, as the
 * program's code calls them). Every answer is computed from the state kept here: pools with their
 * tokens, config and subscription, users by card id, wristbands, news items, the active
 * bands built from the swipes posted, commands queued per dock, the dock tokens issued through the
 * sign-in, and everything received (health reports, swipes, logs, swim files, Slack messages,
 * registration attempts). A seed (JSON, see seed.example.json) fills pools and queued commands.
 * Licence-key registration always refuses; a subscription is unpaid unless the seed says paid.
 * Authorization is Basic: the password is the pool's access token or a dock token ("stdk_...").
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebApiStub
{
    public sealed class WebApiState
    {
        public const string DockAuthErrorHeader = "X-Melviza-Dock-Auth-Error";

        public sealed class Pool
        {
            public string Id, Name = "", AccessToken = "", HealthPostApiKey = "";
            public JsonObject Config = new();
            public bool Paid;
            public string PaidUntil = "", PaymentType = "purchase_order";
            public Dictionary<string, JsonObject> Users = new();
            public List<Wristband> Wristbands = new();
            public List<string> News = new();
            public List<ActiveBand> ActiveBands = new();
        }

        public sealed record Wristband(string Id, string Serial, string State, bool InWarranty);
        public sealed record ActiveBand(string UserCardId, string BandSerial, string SwipeDateUtc, string DockNumber);
        public sealed class DockToken { public int Id; public string Token, PoolId, DockSerial; }
        public sealed record QueuedCommand(string Dock, string Command, string Requestor, DateTime Queued);
        public sealed record HealthReport(string PoolId, string Dock, JsonNode Body);
        public sealed record SwipePost(string PoolId, Dictionary<string, string> Fields, string MetaData);
        public sealed record LogFile(string Dock, string FileName, string PartFileName, byte[] Data);
        public sealed record SwimFile(string PoolId, string FileName, string BandModel, int SessionDataId, string BandId, JsonNode Header, byte[] Data);
        public sealed record SlackMessage(string PoolId, string Channel, string Text);
        public sealed record Registration(string LicenceKey, string MacAddress, string Email);

        public readonly Dictionary<string, Pool> Pools = new();
        public readonly List<DockToken> Tokens = new();
        public readonly Dictionary<string, DockToken> Codes = new();
        public readonly List<QueuedCommand> Commands = new();
        /// <summary>Which pool each dock id last reported health for.</summary>
        public readonly Dictionary<string, string> Docks = new();
        public readonly List<HealthReport> HealthReports = new();
        public readonly List<SwipePost> Swipes = new();
        public readonly List<LogFile> Logs = new();
        public readonly List<SwimFile> Swims = new();
        public readonly List<SlackMessage> Slack = new();
        public readonly List<Registration> Registrations = new();

        /// <summary>
        /// Seed: {"pools": [{poolId, poolName, accessToken, healthPostApiKey, subscription {paid,
        /// until, paymentType}, config {...}, users [{cardId, userName, laneDisplayConfig}],
        /// wristbands [{serial, state, inWarranty}], news [..]}],
        /// "commands": [{dock, command, requestor}]}.
        /// </summary>
        public static WebApiState FromSeed(string seed)
        {
            var state = new WebApiState();
            JsonNode root = JsonNode.Parse(seed);
            foreach (JsonNode p in root["pools"]?.AsArray() ?? new JsonArray())
            {
                var pool = new Pool
                {
                    Id = (string)p["poolId"],
                    Name = (string)p["poolName"] ?? "",
                    AccessToken = (string)p["accessToken"] ?? "",
                    HealthPostApiKey = (string)p["healthPostApiKey"] ?? "",
                    Config = p["config"]?.DeepClone().AsObject() ?? new JsonObject(),
                    Paid = (bool?)p["subscription"]?["paid"] ?? false,
                    PaidUntil = (string)p["subscription"]?["until"] ?? "",
                    PaymentType = (string)p["subscription"]?["paymentType"] ?? "purchase_order",
                };
                foreach (JsonNode u in p["users"]?.AsArray() ?? new JsonArray())
                {
                    JsonObject user = u.DeepClone().AsObject();
                    user.Remove("cardId", out JsonNode card);
                    pool.Users[(string)card] = user;
                }
                int n = 0;
                foreach (JsonNode w in p["wristbands"]?.AsArray() ?? new JsonArray())
                {
                    pool.Wristbands.Add(new Wristband(pool.Id + "-" + ++n, (string)w["serial"], (string)w["state"] ?? "ACTIVE", (bool?)w["inWarranty"] ?? true));
                }
                foreach (JsonNode item in p["news"]?.AsArray() ?? new JsonArray())
                {
                    pool.News.Add((string)item);
                }
                state.Pools[pool.Id] = pool;
            }
            foreach (JsonNode c in root["commands"]?.AsArray() ?? new JsonArray())
            {
                state.QueueCommand((string)c["dock"], (string)c["command"], (string)c["requestor"] ?? "Admin");
            }
            return state;
        }

        public void QueueCommand(string dock, string command, string requestor)
        {
            if (string.IsNullOrEmpty(dock) || string.IsNullOrEmpty(command))
            {
                throw new FormatException("a command needs a dock and a command");
            }
            lock (this) { Commands.Add(new QueuedCommand(dock, command, requestor, DateTime.UtcNow)); }
        }

        public Response Handle(Request r)
        {
            lock (this)
            {
                try
                {
                    return Route(r);
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidOperationException
                    || ex is ArgumentException || ex is OverflowException)
                {
                    return Response.Json(400, new JsonObject { ["error"] = ex.GetType().Name + ": " + ex.Message });
                }
            }
        }

        private Response Route(Request r)
        {
            string[] s = r.Path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string route = r.Method + " " + string.Join("/", s.Take(s[0] == "v2" ? 3 : 2));
            return route switch
            {
                "GET test/connection" => Response.Text(200, "MELVIZA web API stand-in at " + r.Host + "\nConnection to MELVIZA Web API is OK"),
                "POST health" => Health(r),
                "GET v2/wristbands/wristbands" when s.Length == 4 => WristbandList(r, s[3]),
                "GET v2/dockActiveBand/pool" when s.Length == 4 => ActiveBandList(r, s[3]),
                _ when r.Method == "POST" && s.Length == 3 && s[0] == "v2" && s[1] == "dockActiveBand" => PostSwipe(r, s[2]),
                _ when r.Method == "GET" && s.Length == 3 && s[0] == "v2" && s[1] == "dockCommand" => NextCommand(r, s[2]),
                _ when r.Method == "GET" && s.Length == 3 && s[0] == "v2" && s[1] == "dockNewsItem" => NewsItems(s[2]),
                _ when r.Method == "GET" && s.Length == 3 && s[0] == "v2" && s[1] == "user" => UserLookup(r, s[2]),
                _ when r.Method == "POST" && s.Length == 3 && s[0] == "v2" && s[1] == "dockLogs" => ReceiveLog(r, s[2]),
                _ when r.Method == "POST" && s.Length == 3 && s[0] == "v2" && s[1] == "dockSlackMessage" => ReceiveSlack(r, s[2]),
                _ when r.Method == "PUT" && s.Length == 4 && s[0] == "v2" && s[1] == "swimData" => ReceiveSwim(r, s[2], s[3]),
                _ when r.Method == "POST" && s.Length == 3 && s[0] == "pools" && s[1] == "register" => Register(r, s[2]),
                _ when r.Method == "GET" && s.Length == 3 && s[0] == "pools" && s[1] == "poolConfig" => PoolConfig(r, s[2]),
                "GET v2/dockAuth/authorize" => Authorize(r),
                "POST v2/dockAuth/token" => ExchangeCode(r),
                "GET v2/dockAuth/token" => TokenInfo(r),
                _ => Response.Json(404, new JsonObject { ["message"] = "Not Found: " + r.Method + " " + r.Host + r.Path }),
            };
        }

        // ---------------------------------------------------------------- authorization

        private sealed class Caller { public Pool Pool; public DockToken Token; }

        private static Response DockAuthError(int status, string error)
        {
            Response response = Response.Json(status, new JsonObject { ["error"] = error });
            response.Headers[DockAuthErrorHeader] = error;
            return response;
        }

        /// <summary>Who calls: null and an answer to send when the call is not authorized.</summary>
        private Caller Authenticate(Request r, out Response refusal)
        {
            refusal = Response.Json(401, new JsonObject { ["error"] = "authorization required" });
            string auth = r.Header("Authorization");
            if (auth == null || !auth.StartsWith("Basic ", StringComparison.Ordinal))
            {
                return null;
            }
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())); }
            catch (FormatException) { return null; }
            string password = pair[(pair.IndexOf(':') + 1)..];
            if (password.StartsWith("stdk_", StringComparison.Ordinal))
            {
                DockToken token = Tokens.FirstOrDefault(t => t.Token == password);
                if (token == null)
                {
                    refusal = DockAuthError(401, "dock_token_invalid");
                    return null;
                }
                refusal = null;
                return new Caller { Pool = Pools[token.PoolId], Token = token };
            }
            Pool pool = Pools.Values.FirstOrDefault(p => p.AccessToken != "" && p.AccessToken == password);
            if (pool == null)
            {
                refusal = Response.Json(401, new JsonObject { ["error"] = "access token not accepted" });
                return null;
            }
            refusal = null;
            return new Caller { Pool = pool };
        }

        /// <summary>The caller, when it may act for poolId; else null and the refusal.</summary>
        private Caller ForPool(Request r, string poolId, out Response refusal)
        {
            Caller caller = Authenticate(r, out refusal);
            if (caller != null && caller.Pool.Id != poolId)
            {
                refusal = caller.Token != null ? DockAuthError(403, "dock_token_wrong_pool") : Response.Json(403, new JsonObject { ["error"] = "not this pool's token" });
                return null;
            }
            return caller;
        }

        /// <summary>The caller, when it may act for the dock: a dock token only for its own dock.</summary>
        private Caller ForDock(Request r, string dock, out Response refusal)
        {
            Caller caller = Authenticate(r, out refusal);
            if (caller == null)
            {
                return null;
            }
            if (caller.Token != null ? caller.Token.DockSerial != dock : Docks.TryGetValue(dock, out string pool) && pool != caller.Pool.Id)
            {
                refusal = caller.Token != null ? DockAuthError(403, "dock_token_wrong_dock") : Response.Json(403, new JsonObject { ["error"] = "dock belongs to another pool" });
                return null;
            }
            return caller;
        }

        // ---------------------------------------------------------------- dock reports

        private Response Health(Request r)
        {
            Caller caller = Authenticate(r, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            if (r.Header("x-api-key") != caller.Pool.HealthPostApiKey || caller.Pool.HealthPostApiKey == "")
            {
                return Response.Json(403, new JsonObject { ["message"] = "Forbidden" });
            }
            JsonNode body = JsonNode.Parse(r.BodyText);
            string dock = (string)body?["dock"]?["serial"];
            if (string.IsNullOrEmpty(dock) || (string)body["poolId"] != caller.Pool.Id)
            {
                return Response.Json(400, new JsonObject { ["error"] = "health report without this pool's id or a dock serial" });
            }
            Docks[dock] = caller.Pool.Id;
            HealthReports.Add(new HealthReport(caller.Pool.Id, dock, body));
            return Response.Json(201, new JsonObject
            {
                ["dockStatusMessageId"] = HealthReports.Count,
                ["pendingCommand"] = Commands.Any(c => c.Dock == dock),
            });
        }

        private Response NextCommand(Request r, string dock)
        {
            if (ForDock(r, dock, out Response refusal) == null)
            {
                return refusal;
            }
            QueuedCommand next = Commands.FirstOrDefault(c => c.Dock == dock);
            if (next == null)
            {
                return Response.Empty(204);
            }
            Commands.Remove(next);
            return Response.Json(200, new JsonObject
            {
                ["adminRequestAgeMinutes"] = (int)(DateTime.UtcNow - next.Queued).TotalMinutes,
                ["adminRequestorName"] = next.Requestor,
                ["command"] = next.Command,
            });
        }

        /// <summary>
        /// A swipe row: form fields, not URL-encoded except ':' as %3A, metaData (JSON) last. An
        /// activation ("Band Activated OK", code 1) makes the band active for the user; a redock,
        /// time-out, reset or failed activation (codes 2, 3, 4, 6) ends it.
        /// </summary>
        private Response PostSwipe(Request r, string poolId)
        {
            Caller caller = ForPool(r, poolId, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            string body = r.BodyText, meta = null;
            int at = body.IndexOf("metaData=", StringComparison.Ordinal);
            if (at >= 0)
            {
                meta = Uri.UnescapeDataString(body[(at + 9)..]);
                body = body[..at];
            }
            var f = new Dictionary<string, string>();
            foreach (string part in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                f[part[..Math.Max(eq, 0)]] = eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..]);
            }
            string[] required = { "serialNumber", "activeBandUser", "activeBandDate", "dockDatabaseId", "activeBandCode", "activeBandText" };
            string prefix = caller.Pool.Id + "222S";
            if (required.Any(k => !f.ContainsKey(k)) || !f["activeBandUser"].StartsWith(prefix, StringComparison.Ordinal) || f["activeBandUser"].Length == prefix.Length
                || !int.TryParse(f["activeBandCode"], out int code) || code < 1 || code > 6)
            {
                return Response.Json(400, new JsonObject { ["error"] = "swipe without the fields it needs" });
            }
            double ms = double.Parse(f["activeBandDate"], CultureInfo.InvariantCulture);
            string when = DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime.ToString("MMM d, yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
            // MK4 rows name the band by its peer address and dock id; MK3 rows by the legacy id,
            // whose last two digits are the band's number in the dock.
            string band = f.TryGetValue("activeBandSerial", out string peer) ? peer : f.GetValueOrDefault("activeBandID", "");
            string number = f.ContainsKey("activeBandSerial") ? f.GetValueOrDefault("activeBandDockID", "") : band.Length >= 2 ? band[^2..].TrimStart('0') : "";
            Swipes.Add(new SwipePost(poolId, f, meta));
            if (band != "" && band != "0")
            {
                if (code == 1 && f["activeBandText"] == "Band Activated OK")
                {
                    caller.Pool.ActiveBands.RemoveAll(a => a.BandSerial == band);
                    caller.Pool.ActiveBands.Add(new ActiveBand(f["activeBandUser"], band, when, number == "" ? "0" : number));
                    if (!caller.Pool.Wristbands.Any(w => w.Serial == band))
                    {
                        caller.Pool.Wristbands.Add(new Wristband(poolId + "-" + (caller.Pool.Wristbands.Count + 1), band, "ACTIVE", true));
                    }
                }
                else if (code is 2 or 3 or 4 or 6)
                {
                    caller.Pool.ActiveBands.RemoveAll(a => a.BandSerial == band);
                }
            }
            return Response.Json(200, new JsonObject { ["dockDatabaseId"] = f["dockDatabaseId"], ["activeBands"] = caller.Pool.ActiveBands.Count });
        }

        private Response ReceiveLog(Request r, string dock)
        {
            if (ForDock(r, dock, out Response refusal) == null)
            {
                return refusal;
            }
            var part = FormPart(r, "Data");
            string fileName = r.Query.GetValueOrDefault("fileName", "");
            if (part == null || fileName == "")
            {
                return Response.Json(400, new JsonObject { ["error"] = "a log needs a fileName and a Data part" });
            }
            Logs.Add(new LogFile(dock, fileName, part.Value.FileName, part.Value.Data));
            return Response.Json(200, new JsonObject { ["stored"] = fileName, ["bytes"] = part.Value.Data.Length });
        }

        /// <summary>One part of a multipart/form-data body, by its field name.</summary>
        private static (string FileName, byte[] Data)? FormPart(Request r, string name)
        {
            Match boundary = Regex.Match(r.Header("Content-Type") ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success)
            {
                return null;
            }
            // Latin-1 keeps one char per byte, so the content's bytes come back unchanged.
            string body = Encoding.Latin1.GetString(r.Body);
            foreach (string part in body.Split("--" + boundary.Groups[1].Value))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0 || !part.EndsWith("\r\n", StringComparison.Ordinal))
                {
                    continue;
                }
                string head = part[..headEnd];
                if (Regex.Match(head, "\\bname=\"?([^\";\r\n]*)").Groups[1].Value == name)
                {
                    string content = part[(headEnd + 4)..^2];
                    return (Regex.Match(head, "filename=\"?([^\";\r\n]*)").Groups[1].Value, Encoding.Latin1.GetBytes(content));
                }
            }
            return null;
        }

        /// <summary>
        /// A swim file: CB08 (MK4) is the band's raw data; CB03 to CB07 (MK3) start with a
        /// 1000-byte JSON header (zero padded) naming the user, then the data.
        /// </summary>
        private Response ReceiveSwim(Request r, string poolId, string fileName)
        {
            Caller caller = ForPool(r, poolId, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            var q = r.Query;
            string model = q.GetValueOrDefault("bandModel", "");
            if (!Regex.IsMatch(model, "^CB0[3-8]$") || !int.TryParse(q.GetValueOrDefault("sessionDataId", ""), out int session) || r.Body.Length == 0)
            {
                return Response.Json(400, new JsonObject { ["error"] = "a swim needs a band model CB03 to CB08, a sessionDataId and data" });
            }
            JsonNode header = null;
            byte[] data = r.Body;
            if (model != "CB08")
            {
                if (r.Body.Length <= 1000)
                {
                    return Response.Json(400, new JsonObject { ["error"] = "an MK3 swim starts with a 1000-byte header" });
                }
                header = JsonNode.Parse(Encoding.UTF8.GetString(r.Body, 0, 1000).TrimEnd('\0'));
                if (!((string)header["userId"] ?? "").StartsWith(poolId + "222S", StringComparison.Ordinal))
                {
                    return Response.Json(400, new JsonObject { ["error"] = "the header names no user of this pool" });
                }
                data = r.Body[1000..];
            }
            Swims.RemoveAll(swim => swim.PoolId == poolId && swim.FileName == fileName);
            Swims.Add(new SwimFile(poolId, fileName, model, session, q.GetValueOrDefault("bandId", ""), header, data));
            return Response.Json(200, new JsonObject { ["stored"] = fileName, ["bytes"] = data.Length });
        }

        private Response ReceiveSlack(Request r, string poolId)
        {
            if (ForPool(r, poolId, out Response refusal) == null)
            {
                return refusal;
            }
            JsonNode message = JsonNode.Parse(r.BodyText);
            string channel = (string)message?["channel"], text = (string)message?["text"];
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(text))
            {
                return Response.Json(400, new JsonObject { ["error"] = "a message needs a channel and a text" });
            }
            Slack.Add(new SlackMessage(poolId, channel, text));
            return Response.Json(200, new JsonObject { ["ok"] = true });
        }

        // ---------------------------------------------------------------- pool data

        private Response WristbandList(Request r, string poolId)
        {
            Caller caller = ForPool(r, poolId, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            var list = new JsonArray();
            foreach (Wristband w in caller.Pool.Wristbands)
            {
                list.Add(new JsonObject { ["wristbandId"] = w.Id, ["wristbandSerial"] = w.Serial, ["wristbandState"] = w.State, ["wristbandInWarranty"] = w.InWarranty });
            }
            return Response.Json(200, list);
        }

        private Response ActiveBandList(Request r, string poolId)
        {
            Caller caller = ForPool(r, poolId, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            var list = new JsonArray();
            foreach (ActiveBand a in caller.Pool.ActiveBands)
            {
                list.Add(new JsonObject { ["userCardId"] = a.UserCardId, ["bandSerialNumber"] = a.BandSerial, ["swipeDateUtc"] = a.SwipeDateUtc, ["bandDockNumber"] = a.DockNumber });
            }
            return Response.Json(200, list);
        }

        private Response NewsItems(string poolId)
        {
            if (!Pools.TryGetValue(poolId, out Pool pool))
            {
                return Response.Json(400, new JsonObject { ["error"] = "no pool " + poolId });
            }
            return Response.Json(200, new JsonArray(pool.News.Select(n => (JsonNode)n).ToArray()));
        }

        /// <summary>The user with card id "pool222Scard": its lane display, or "New User".</summary>
        private Response UserLookup(Request r, string cardId)
        {
            Caller caller = Authenticate(r, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            string prefix = caller.Pool.Id + "222S";
            if (r.Query.GetValueOrDefault("lookup") != "cardId" || !cardId.StartsWith(prefix, StringComparison.Ordinal))
            {
                return Response.Json(400, new JsonObject { ["error"] = "lookup by this pool's card id only" });
            }
            return caller.Pool.Users.TryGetValue(cardId[prefix.Length..], out JsonObject user)
                ? Response.Json(200, user)
                : Response.Text(200, "New User");
        }

        /// <summary>The pool's config, with its tokens and its subscription's expiry and payment.</summary>
        private Response PoolConfig(Request r, string poolId)
        {
            Caller caller = Authenticate(r, out Response refusal);
            if (caller == null)
            {
                return refusal;
            }
            if (caller.Pool.Id != poolId)
            {
                return caller.Token != null ? Response.Json(405, new JsonObject { ["error"] = "dock does not match pool" }) : Response.Json(403, new JsonObject { ["error"] = "not this pool's token" });
            }
            Pool pool = caller.Pool;
            JsonObject config = pool.Config.DeepClone().AsObject();
            config["poolId"] = pool.Id;
            if (pool.Name != "")
            {
                config["poolName"] = pool.Name;
            }
            config["accessToken"] = pool.AccessToken;
            config["healthPostApiKey"] = pool.HealthPostApiKey;
            // Unpaid: no expiry date, which the program reads as long expired.
            config["serviceExpiryDate"] = pool.Paid ? pool.PaidUntil : "";
            config["paymentType"] = pool.Paid ? pool.PaymentType : "purchase_order";
            return Response.Json(200, config);
        }

        private Response Register(Request r, string licenceKey)
        {
            var q = r.Query;
            Registrations.Add(new Registration(licenceKey, q.GetValueOrDefault("macAddress", ""), q.GetValueOrDefault("email", "")));
            return Response.Json(401, new JsonObject { ["error"] = "licence key not accepted" });
        }

        // ---------------------------------------------------------------- dock sign-in

        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>Sends the browser straight back to the redirect with a one-time code and the state it was given.</summary>
        private Response Authorize(Request r)
        {
            var q = r.Query;
            string code = Base64Url(RandomNumberGenerator.GetBytes(24));
            Codes[code] = new DockToken { Token = "stdk_" + Base64Url(RandomNumberGenerator.GetBytes(32)), PoolId = q.GetValueOrDefault("pool_id", ""), DockSerial = q.GetValueOrDefault("dock_serial", "") };
            string location = q.GetValueOrDefault("redirect_uri", "") + "?code=" + code + "&state=" + Uri.EscapeDataString(q.GetValueOrDefault("state", ""));
            return new Response { Status = 302, Headers = { ["Location"] = location } };
        }

        /// <summary>Trades a code for its dock token.</summary>
        private Response ExchangeCode(Request r)
        {
            if (!Codes.Remove(Request.ParseForm(r.BodyText).GetValueOrDefault("code", ""), out DockToken token))
            {
                return Response.Json(400, new JsonObject { ["error"] = "invalid_grant" });
            }
            token.Id = Tokens.Count + 1;
            Tokens.Add(token);
            return Response.Json(200, new JsonObject
            {
                ["accessToken"] = token.Token, ["poolId"] = token.PoolId, ["dockSerial"] = token.DockSerial,
                ["tokenId"] = token.Id, ["poolName"] = Pools[token.PoolId].Name,
            });
        }

        private Response TokenInfo(Request r)
        {
            Caller caller = Authenticate(r, out Response refusal);
            if (caller == null || caller.Token == null)
            {
                return refusal ?? Response.Json(401, new JsonObject { ["error"] = "not a dock token" });
            }
            return Response.Json(200, new JsonObject { ["tokenId"] = caller.Token.Id, ["dockSerial"] = caller.Token.DockSerial, ["poolId"] = caller.Token.PoolId });
        }

        // ---------------------------------------------------------------- admin view

        public JsonObject Snapshot()
        {
            lock (this)
            {
                var pools = new JsonArray();
                foreach (Pool p in Pools.Values)
                {
                    pools.Add(new JsonObject
                    {
                        ["poolId"] = p.Id, ["paid"] = p.Paid, ["users"] = p.Users.Count, ["news"] = p.News.Count,
                        ["wristbands"] = new JsonArray(p.Wristbands.Select(w => (JsonNode)(w.Serial + " " + w.State)).ToArray()),
                        ["activeBands"] = new JsonArray(p.ActiveBands.Select(a => (JsonNode)(a.BandSerial + " " + a.UserCardId + " " + a.SwipeDateUtc)).ToArray()),
                    });
                }
                return new JsonObject
                {
                    ["pools"] = pools,
                    ["tokens"] = new JsonArray(Tokens.Select(t => (JsonNode)(t.Id + " " + t.DockSerial + " " + t.PoolId)).ToArray()),
                    ["commands"] = new JsonArray(Commands.Select(c => (JsonNode)(c.Dock + " " + c.Command)).ToArray()),
                    ["healthReports"] = HealthReports.Count, ["swipes"] = Swipes.Count,
                    ["logs"] = new JsonArray(Logs.Select(l => (JsonNode)(l.Dock + " " + l.FileName + " " + l.Data.Length)).ToArray()),
                    ["swims"] = new JsonArray(Swims.Select(s => (JsonNode)(s.PoolId + " " + s.FileName + " " + s.BandModel + " " + s.Data.Length)).ToArray()),
                    ["slack"] = new JsonArray(Slack.Select(m => (JsonNode)(m.Channel + ": " + m.Text)).ToArray()),
                    ["registrations"] = Registrations.Count,
                };
            }
        }
    }
}
