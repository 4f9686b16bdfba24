/*
 * Fills an empty session_data table on a new MK3 dock with the bands the server says are still out
 * at this pool. RunOnceOnNewInstall checks settings, sign-in, connectivity and an empty table,
 * then calls Run. Run fetches the pool's list, hands the JSON to Parse, writes the usable rows
 * with Insert and builds a report with one line per band. Both share the static done flag: once it
 * is set, later calls do nothing, while an exception leaves it clear so the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using windowsClubProject.Properties;

namespace windowsClubProject.Platform
{
    // A one-off copy for a new MK3 install: the bands that are out at the pool are asked from the
    // API and put into the session_data table, so they are known here.
    public static class ActiveBandImport
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ActiveBandImport));

        // The API's swipe dates, e.g. "Aug 13, 2025 5:04:55 AM", read as UTC.
        static readonly string[] DateFormats = { "MMM d, yyyy h:mm:ss tt", "MMM d, yyyy hh:mm:ss tt", "MMM dd, yyyy h:mm:ss tt", "MMM dd, yyyy hh:mm:ss tt", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-dd HH:mm:ss" };

        // Set once the import has run, or is not wanted.
        static bool done;

        /// <summary>
        /// LegacyID is the 10-digit band serial and Card is the card number with the pool prefix
        /// removed. BandNumber is 0 when the dock number was missing or not an integer. DateCreated
        /// holds the UTC activation time as text.
        /// </summary>
        public sealed class Band
        {
            public string LegacyID = "";
            public string Card = "";
            public int BandNumber;
            public string DateCreated = "";
        }

        public sealed class Result
        {
            public List<Band> Imported = new List<Band>();
            public List<Band> AlreadyHere = new List<Band>();
            public List<string> Skipped = new List<string>();
        }

        // Turns the API's dockActiveBand/pool/{pool} list into rows; what can't be used is skipped
        // with the reason.
        public static (List<Band> Bands, List<string> Skipped) Parse(string json, string pool)
        {
            var bands = new List<Band>();
            var skipped = new List<string>();

            // JArray.Load throws if the body is not a JSON array, and Run lets that reach its
            // caller. Dates stay text, so an ISO swipe date meets the formats as it was sent.
            // Entries in the array that are not objects are passed over with no reason recorded.
            using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
            foreach (var rowToken in JArray.Load(reader))
            {
                var row = rowToken as JObject;
                if (row == null)
                {
                    continue;
                }
                var band = ((string)row["bandSerialNumber"] ?? "").Trim();
                var number = CardWithoutPoolPrefix(((string)row["userCardId"] ?? "").Trim(), pool);
                var activated = ((string)row["swipeDateUtc"] ?? "").Trim();
                // A missing or non-numeric bandDockNumber leaves bandnumber at 0 and does not skip
                // the row.
                int.TryParse((string)row["bandDockNumber"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var bandnumber);

                // Only a serial of exactly ten digits is kept. Anything else is listed as not an
                // MK3 band, labelled with the trimmed serial, which may be empty.
                if (band.Length != 10 || !band.All(char.IsDigit))
                {
                    skipped.Add(band + " (not an MK3 band)");
                    continue;
                }
                if (number.Length == 0)
                {
                    skipped.Add(band + " (no card number)");
                    continue;
                }
                // With AssumeUniversal and AdjustToUniversal, a time with no zone is read as UTC
                // and not shifted, so 5:04:55 AM is stored as 05:04:55. A string that matches none
                // of the formats skips the band.
                if (!DateTime.TryParseExact(activated, DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
                {
                    skipped.Add(band + " (activation time \"" + activated + "\" not understood)");
                    continue;
                }
                bands.Add(new Band { LegacyID = band, Card = number, BandNumber = bandnumber, DateCreated = when.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) });
            }
            return (bands, skipped);
        }

        // The API gives the card number with the pool's own prefix first; that prefix is taken off.
        public static string CardWithoutPoolPrefix(string card, string pool)
        {
            if (String.IsNullOrEmpty(pool))
            {
                return card;
            }
            var prefix = pool.Trim() + "222S";
            // Example: pool " 7 " gives the prefix "7222S", so card "7222S0042" becomes "0042". A
            // card that doesn't start with that exact, case-sensitive text is kept whole.
            return card.StartsWith(prefix, StringComparison.Ordinal) ? card.Substring(prefix.Length) : card;
        }

        // One row per band: swipe posted, swim not, no file yet.
        public const string SwipeText = "Band Activated OK";

        public static Result Insert(string connectionString, IEnumerable<Band> bands, object poolLength)
        {
            var result = new Result();
            // One connection serves every check and every insert, with no transaction, so bands
            // written before an exception stay in the table.
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();

            foreach (var band in bands)
            {
                using (var check = conn.CreateCommand())
                {
                    // A row for this serial with bin_file 'none', the same marker this import
                    // writes, counts the band as already here, and it isn't inserted a second
                    // time. Running the import again therefore doesn't double the rows.
                    check.CommandText = "SELECT COUNT(*) FROM [session_data] WHERE [band_id]=@band AND [bin_file]='none'";
                    check.Parameters.AddWithValue("@band", band.LegacyID);
                    if (Convert.ToInt32(check.ExecuteScalar()) > 0)
                    {
                        result.AlreadyHere.Add(band);
                        continue;
                    }
                }

                using (var add = conn.CreateCommand())
                {
                    // user_id gets the card number with the prefix stripped. A null pool length is
                    // written as an empty string, not as NULL.
                    add.CommandText = "INSERT INTO [session_data] ([user_id], [band_id], [swipe_posted], [swim_posted], [swipe_text], [bin_file], [pool_length], [date_created], [date_docked], [date_downloaded], [eor_trigger], [band_type]) VALUES (@user, @band, 1, 0, @text, 'none', @length, @created, 'none', 'none', '', '')";
                    add.Parameters.AddWithValue("@user", band.Card);
                    add.Parameters.AddWithValue("@band", band.LegacyID);
                    add.Parameters.AddWithValue("@text", SwipeText);
                    add.Parameters.AddWithValue("@length", poolLength ?? "");
                    add.Parameters.AddWithValue("@created", band.DateCreated);
                    add.ExecuteNonQuery();
                }
                result.Imported.Add(band);
            }
            return result;
        }

        /// <summary>
        /// Counts every session_data row whatever its state. RunOnceOnNewInstall treats any row as
        /// a sign that the dock is already in use.
        /// </summary>
        public static int SessionRows(string connectionString)
        {
            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM [session_data]";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        // A new MK3 install with no activations yet gets the bands that are out, once, when the
        // dock and the internet are there to ask the API.
        public static void RunOnceOnNewInstall()
        {
            // Only the empty-table finding or a finished Run sets done. A missing pool ID, a
            // needed sign-in or no connection just returns, so a later call checks again.
            if (done || Settings.Default.dockLegacyMode != "MK3")
            {
                return;
            }
            if (String.IsNullOrEmpty(Settings.Default.pool_ID) || DockAuth.SignInNeeded)
            {
                return;
            }
            if (!CommonFunctions.CheckDockAndInternetStatusIsOK())
            {
                return;
            }
            try
            {
                // Exceptions from the count, the request, the parse or the insert all land in the
                // catch below.
                if (SessionRows(Settings.Default.Database2ConnectionString) > 0)
                {
                    done = true; // activations already there: the copy is not wanted
                    return;
                }
                log.Info("New MK3 install with no activations yet: importing the pool's bands that are out");
                var message = Run();
                log.Info(message.Replace(Environment.NewLine, " | "));
                done = true;
            }
            catch (Exception ex)
            {
                // The message goes through LogLevels.InfoEvery with a key and a ten-minute span,
                // since this path repeats on every call until the import succeeds.
                LogLevels.InfoEvery(log, "active band import failed", TimeSpan.FromMinutes(10), "Couldn't import the bands that are out yet: " + ex.Message);
                // Not done: tried again next time
            }
        }

        // Runs the import and says what it did, one line per band.
        public static string Run()
        {
            var pool = Settings.Default.pool_ID;
            if (String.IsNullOrEmpty(pool))
            {
                return "This docking station has no pool ID yet.";
            }
            using var message = new HttpRequestMessage(HttpMethod.Get, "https://api.melviza.example/v2/dockActiveBand/pool/" + pool);
            message.Headers.Authorization = MelvizaHttp.PoolAuth();
            // A transport failure and a non-200 status are both thrown rather than returned as
            // text, so RunOnceOnNewInstall keeps done clear and retries.
            var result = MelvizaHttp.Send(message, TimeSpan.FromSeconds(30));
            if (result.Error != null)
            {
                throw new System.Net.Http.HttpRequestException("couldn't reach the server: " + result.Error.Message, result.Error);
            }
            if (result.StatusCode != 200)
            {
                throw new System.Net.Http.HttpRequestException("the server answered " + result.StatusCode + " " + result.Reason);
            }

            // A null body is logged as empty and parsed as an empty array, which ends in the
            // "Nothing to import." line.
            log.Info("Bands out for pool " + pool + ": " + LogSafe.JsonCard(result.Body ?? "", "userCardId"));
            var parsed = Parse(result.Body ?? "[]", pool);
            var outcome = Insert(Settings.Default.Database2ConnectionString, parsed.Bands, Settings.Default.currentLength);
            outcome.Skipped.AddRange(parsed.Skipped);

            // This count covers every valid MK3 band from the server, including bands already
            // here, not just the ones imported.
            var lines = new List<string> { "Pool " + pool + ": " + parsed.Bands.Count + " MK3 band(s) out on the server" };
            foreach (var band in outcome.Imported)
            {
                lines.Add("Imported: band " + band.BandNumber + " (" + band.LegacyID + "), card " + LogSafe.Card(band.Card) + ", activated " + band.DateCreated + " UTC");
            }
            foreach (var band in outcome.AlreadyHere)
            {
                lines.Add("Already active here: band " + band.BandNumber + " (" + band.LegacyID + ")");
            }
            foreach (var skipped in outcome.Skipped)
            {
                lines.Add("Skipped: " + skipped);
            }
            // Appears only when the list held no valid band and no skipped one.
            if (parsed.Bands.Count == 0 && outcome.Skipped.Count == 0)
            {
                lines.Add("Nothing to import.");
            }
            // Run sets done itself, so calling it directly also stops RunOnceOnNewInstall from
            // importing later.
            done = true;
            return String.Join(Environment.NewLine, lines);
        }
    }
}
