/*
 * Stores and queries a local SQLite record of wristband sessions and blocked bands, and moves
 * session data files between the Upload, Posted and Download folders. Each method opens its own
 * connection from Database2ConnectionString, runs one statement or reader, and closes the
 * connection in a finally block; failures are logged and swallowed, so callers get defaults (0,
 * false, empty table) rather than exceptions. Session rows are inserted with the text 'none' in
 * bin_file, date_docked and date_downloaded, and the update, count and active-band queries find
 * rows by those markers. ActiveBSD is shared static state that UpdateActiveBandList rebuilds
 * before posting it to ApiHealthPost.
 */
using log4net;

using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using windowsClubProject.ResxFiles;

namespace windowsClubProject
{
    /// <summary>
    /// All members are static, so every caller shares the same connection setting, the ActiveBSD
    /// list and the ParseBandStatus.blockedBands cache filled from here.
    /// </summary>
    class DatabaseQueries
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Active-band snapshot shared across the program; UpdateActiveBandList clears it and
        /// refills it from the database and, in MK4 mode, from active_wristbands.json, so its
        /// contents are only as fresh as the last call to that method.
        /// </summary>
        public static List<ActiveBandData>
          ActiveBSD = new();

        /// <summary>
        /// Creates the session_data table when absent; because of IF NOT EXISTS, repeat calls leave
        /// an existing table and its rows untouched.
        /// </summary>
        public static void CreateSessionDataTable()
        {
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                // session_data_id is INTEGER PRIMARY KEY, so it aliases the SQLite rowid and newer
                // inserts get larger ids; the "newest row for a band" lookups elsewhere rely on
                // ordering by this column.
                command.CommandText = "CREATE TABLE IF NOT EXISTS session_data (session_data_id INTEGER PRIMARY KEY,user_id TEXT NOT NULL,band_id TEXT NOT NULL,swipe_posted INTEGER NOT NULL,swim_posted INTEGER NOT NULL,swipe_text TEXT NOT NULL,bin_file TEXT DEFAULT '' NULL,eor_trigger TEXT DEFAULT '' NULL,band_type TEXT DEFAULT '' NULL,pool_length TEXT NOT NULL,date_created TEXT NOT NULL,date_docked TEXT DEFAULT '' NULL,date_downloaded TEXT DEFAULT '' NULL)";
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Creates the blocked_bands table when absent; repeat calls keep existing rows.
        /// </summary>
        public static void CreateBlockedBandsDataTable()
        {
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                // blocked_band_id has no UNIQUE constraint, so the table itself allows the same
                // band twice; CheckBBForDuplicate is the separate check for that.
                command.CommandText = "CREATE TABLE IF NOT EXISTS blocked_bands (Id INTEGER PRIMARY KEY,blocked_band_id TEXT NOT NULL,in_warranty INTEGER NOT NULL,date_created TEXT NOT NULL)";
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Overwrites swipe_text on the most recently inserted row for band_id only; older rows for
        /// the same band keep their text.
        /// </summary>
        public static void UpdateSwipeText(string swipe_text, string band_id)
        {
            log.Info("Update swipe text (" + swipe_text + " " + band_id);
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                // When no row has this band_id the subquery yields NULL, the WHERE matches
                // nothing, and the update silently changes zero rows.
                command.CommandText = "UPDATE [session_data] SET [swipe_text]=@swipe_text WHERE [session_data_id]=(SELECT [session_data_id] FROM [session_data] WHERE [band_id]=@band_id ORDER BY [session_data_id] DESC LIMIT 1)";
                command.Parameters.AddWithValue("@band_id", band_id);
                command.Parameters.AddWithValue("@swipe_text", swipe_text);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Marks a docked band: fills swipe_text, date_docked, eor_trigger and band_type on the
        /// newest row for the band that is still undocked and not timed out.
        /// </summary>
        public static void UpdateDataReadyBand(string swipe_text, string band_id, string eor_trigger, string band_type)
        {
            log.Info("Update re-docked or downloading band = " + band_id);
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                // Because date_docked stops being 'none' once written, the same row never matches
                // again; a later dock of the same band falls to the next older undocked row if one
                // exists, otherwise nothing is updated.
                command.CommandText = "UPDATE [session_data] SET [swipe_text]=@swipe_text, [date_docked]=@date_docked, [eor_trigger]=@eor_trigger, [band_type]=@band_type WHERE [session_data_id]=(SELECT [session_data_id] FROM [session_data] WHERE [band_id]=@band_id AND [date_docked]='none' AND [swipe_text] NOT LIKE @swipe_text_not ORDER BY [session_data_id] DESC LIMIT 1)";
                command.Parameters.AddWithValue("@band_id", band_id);
                command.Parameters.AddWithValue("@swipe_text", swipe_text);
                // With no wildcard in the pattern, NOT LIKE works as an inequality that SQLite
                // compares case-insensitively for ASCII text, so a row reading "band timed out" is
                // also skipped.
                command.Parameters.AddWithValue("@swipe_text_not", "Band Timed Out");
                // Format "zz" gives the signed two-digit offset hour and "00" is appended
                // literally, so an offset of +1 hour renders as "+0100"; UtcNow carries no local
                // offset.
                command.Parameters.AddWithValue("@date_docked", DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss zz00"));
                command.Parameters.AddWithValue("@eor_trigger", eor_trigger);
                command.Parameters.AddWithValue("@band_type", band_type);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
                log.Info("KS: Trying to write band redocked");

            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }

        }

        /// <summary>
        /// Records a completed download on the newest row for the band whose date_downloaded is
        /// still 'none', storing the bin file name and local time.
        /// </summary>
        public static void UpdateDownloadedBand(string swipe_text, string band_id, string binFileName)
        {
            log.Info("Update downloaded band = " + band_id);
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                // Setting bin_file to a real name takes the row out of every active-band query,
                // which all require bin_file='none'.
                command.CommandText = "UPDATE [session_data] SET [swipe_text]=@swipe_text, [date_downloaded]=@date_downloaded, [bin_file]=@bin_file WHERE [session_data_id]=(SELECT [session_data_id] FROM [session_data] WHERE [band_id]=@band_id AND [date_downloaded]='none' ORDER BY [session_data_id] DESC LIMIT 1)";
                command.Parameters.AddWithValue("@band_id", band_id);
                command.Parameters.AddWithValue("@swipe_text", swipe_text);
                command.Parameters.AddWithValue("@date_downloaded", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss zz00"));
                command.Parameters.AddWithValue("@bin_file", binFileName);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
                // The info label is requested after ExecuteNonQuery even when no row matched,
                // since a zero-row update raises no exception.
                MainForm.RequestUpdateInfoLabel("Download Complete", 5000);
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }

        }

        /// <summary>
        /// Flags one row's swipe as posted by its id; MK4 active-band queries exclude rows once
        /// swipe_posted is 1.
        /// </summary>
        public static void SetSwipeAsPosted(int session_data_id)
        {
            log.Info("Set swipe_posted to TRUE = " + session_data_id);
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                command.CommandText = "UPDATE [session_data] SET [swipe_posted]=1 WHERE session_data_id=@session_data_id";
                command.Parameters.AddWithValue("@session_data_id", session_data_id);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Flags one row's swim data as posted by its id; RePostDataForSessionID is the path that
        /// sets it back to 0.
        /// </summary>
        public static void SetSwimAsPosted(int session_data_id)
        {
            log.Info("Set swim_posted to TRUE = " + session_data_id);
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                command.CommandText = "UPDATE [session_data] SET [swim_posted]=1 WHERE session_data_id=@session_data_id";
                command.Parameters.AddWithValue("@session_data_id", session_data_id);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Returns the id of the newest session_data row for band_id, or 0 when there is none or
        /// the query fails.
        /// </summary>
        public static int GetSessionDataID(string band_id)
        {
            int ID = 0;
            log.Info("Get session_data_ID (from band_id)");
            SQLiteConnection sess = null;
            try
            {

                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                // ORDER BY ... DESC LIMIT 1 picks the most recently inserted row, so the loop
                // below runs at most once.
                command.CommandText = "SELECT [session_data_id] from [session_data] WHERE [band_id]=@band_id ORDER BY [session_data_id] DESC LIMIT 1";
                command.Parameters.AddWithValue("@band_id", band_id);
                command.CommandType = System.Data.CommandType.Text;
                // SingleResult only limits the reader to one result set; the LIMIT clause is what
                // restricts it to one row.
                System.Data.SQLite.SQLiteDataReader r = command.ExecuteReader(CommandBehavior.SingleResult);
                while (r.Read())
                {
                    ID = Convert.ToInt32(r["session_data_id"]);
                }
                log.Info("Session_data_ID (from band_id) is :" + ID);
                r.Close();
                r.Dispose();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
                // The finally block still closes the connection before this return hands back the
                // 0 or partially read ID.
                return ID;
            }
            finally
            {
                sess.Close();
            }
            return ID;
        }

        /// <summary>
        /// Loads every session_data row into a new DataTable; on failure the table comes back empty
        /// rather than null.
        /// </summary>
        public static DataTable GetSessionDataTable()
        {
            DataTable tbl = new DataTable();

            SQLiteConnection sess = null;
            string sql = "SELECT * FROM [session_data]";
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            return tbl;
        }
        /// <summary>
        /// Returns the MK3-style active bands: rows activated but not yet downloaded.
        /// </summary>
        public static DataTable UpdateActiveBandTable()
        {
            DataTable tbl = new DataTable();

            SQLiteConnection sess = null;
            // Same filter as the MK3 branches of UpdateActiveBandList and ActiveBandCount; a
            // change here should be matched there to keep the grid, list and count in agreement.
            string sql = "SELECT * FROM [session_data] WHERE [bin_file]='none' AND [swipe_text]='Band Activated OK'";
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            return tbl;
        }
        /// <summary>
        /// Returns the MK4-style active bands, which also count redocked bands but drop rows whose
        /// swipe has already been posted.
        /// </summary>
        public static DataTable UpdateMK4RecentActiveBandTable()
        {
            DataTable tbl = new DataTable();

            SQLiteConnection sess = null;
            // swipe_posted is an INTEGER column, so SQLite converts the text '0' to the integer 0
            // before comparing; the filter matches rows stored with 0.
            string sql = "SELECT * FROM [session_data] WHERE [bin_file]='none' And [swipe_posted]='0' AND ([swipe_text]='Band Activated OK' OR [swipe_text]='Band Redocked')";
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            return tbl;
        }
        /// <summary>
        /// Rebuilds ActiveBSD from the query chosen by dockLegacyMode, adds MK4 bands listed in
        /// active_wristbands.json, then posts the list.
        /// </summary>
        public static void UpdateActiveBandList()
        {
            SQLiteConnection sess = null;
            try
            {

                // Clearing comes before opening the connection, so if anything below fails the
                // list is left empty or partly filled, and that is what gets posted.
                ActiveBSD.Clear();
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                // Any mode other than "MK3" or "MK4" leaves the command text unset; the resulting
                // failure is caught and an empty list is posted.
                if (Properties.Settings.Default.dockLegacyMode == "MK3")
                {
                    command.CommandText = "SELECT * FROM [session_data] WHERE [bin_file]='none' AND ([swipe_text]='Band Activated OK')";
                }
                if (Properties.Settings.Default.dockLegacyMode == "MK4")
                {
                    command.CommandText = "SELECT * FROM [session_data] WHERE [bin_file]='none' And [swipe_posted]='0' AND ([swipe_text]='Band Activated OK' OR [swipe_text]='Band Redocked')";
                }
                command.CommandType = System.Data.CommandType.Text;
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    ActiveBandData item = new ActiveBandData
                    {
                        user_id = Convert.ToString(reader["user_id"]),
                        band_id = Convert.ToString(reader["band_id"]),
                        date_created = Convert.ToString(reader["date_created"])
                    };
                    ActiveBSD.Add(item);
                }
                reader.Close();

                // In MK4 mode the JSON file adds bands on top of the database rows without
                // checking for overlap, so a band present in both appears twice.
                if (Properties.Settings.Default.dockLegacyMode == "MK4")
                {
                    if (File.Exists(AppPaths.Root + @"/active_wristbands.json"))
                    {
                        // Each array element is read by userCardId, bandSerialNumber and
                        // swipeDateUtc; a missing key gives null, which Convert.ToString turns
                        // into an empty string.
                        var bands = JArray.Parse(File.ReadAllText(AppPaths.Root + @"/active_wristbands.json"));
                        foreach (JObject obj in bands)
                        {
                            ActiveBandData item = new ActiveBandData
                            {
                                user_id = Convert.ToString(obj["userCardId"]),
                                band_id = Convert.ToString(obj["bandSerialNumber"]),
                                date_created = Convert.ToString(obj["swipeDateUtc"])
                            };
                            ActiveBSD.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            // Runs after the finally block, so the list is posted whether or not the database or
            // file read succeeded.
            ApiHealthPost.UpdateActiveBandsRequest(ActiveBSD, 0);
        }

        /// <summary>
        /// Counts active bands for the current dockLegacyMode, using the same filters as
        /// UpdateActiveBandList; returns 0 for any other mode.
        /// </summary>
        public static int ActiveBandCount()
        {
            int Count = 0;
            if (Properties.Settings.Default.dockLegacyMode == "MK3")
            {
                SQLiteConnection sess = null;
                try
                {

                    sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                    sess.Open();


                    using var command = sess.CreateCommand();
                    command.CommandText = "SELECT COUNT(*) FROM [session_data] WHERE [bin_file]='none' AND [swipe_text]='Band Activated OK'";
                    command.CommandType = System.Data.CommandType.Text;
                    Count = Convert.ToInt32(command.ExecuteScalar());
                }
                catch (Exception ex)
                {
                    log.Info(ex.ToString());
                }
                finally
                {
                    sess.Close();
                }


            }
            // MK4 count is database rows plus JSON entries: for example 3 matching rows and an
            // array of 2 objects gives 5.
            if (Properties.Settings.Default.dockLegacyMode == "MK4")
            {
                SQLiteConnection sess = null;
                try
                {
                    sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                    sess.Open();

                    using var command = sess.CreateCommand();
                    command.CommandText = "SELECT COUNT(*) FROM [session_data] WHERE [bin_file]='none' AND [swipe_posted]='0' AND ([swipe_text]='Band Activated OK' OR [swipe_text]='Band Redocked')";
                    command.CommandType = System.Data.CommandType.Text;
                    Count = Convert.ToInt32(command.ExecuteScalar());
                }
                catch (Exception ex)
                {
                    log.Info(ex.ToString());
                }
                finally
                {
                    sess.Close();
                }

                // The file is read outside the try block, so an unreadable file or malformed JSON
                // throws to the caller instead of being logged.
                if (File.Exists(AppPaths.Root + @"/active_wristbands.json"))
                {
                    // FileShare.ReadWrite lets the read proceed while another handle has the file
                    // open for writing.
                    using (FileStream fileStream = new(AppPaths.Root + @"/active_wristbands.json", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader streamReader = new(fileStream))
                    {
                        var bands = JArray.Parse(streamReader.ReadToEnd());
                        // The JSON length is added to whatever Count holds, including 0 when the
                        // database query failed.
                        Count = Count + bands.Count;
                    }
                }
            }

            return Count;
        }
        /// <summary>
        /// Loads blocked_bands into a DataTable and also refreshes the shared
        /// ParseBandStatus.blockedBands cache from it.
        /// </summary>
        public static DataTable UpdateBBTable()
        {
            DataTable tbl = new DataTable();

            SQLiteConnection sess = null;
            string sql = "SELECT * FROM [blocked_bands]";
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);

                // The cache is cleared only after Fill succeeds, so a failed open or query leaves
                // the previous cache in place.
                ParseBandStatus.blockedBands.Clear();


                foreach (DataRow row in tbl.Rows)
                {
                    BlockedBand item = new BlockedBand
                    {
                        ID = row["blocked_band_id"].ToString(),
                        inWarranty = Convert.ToInt16(row["in_warranty"])
                    };
                    ParseBandStatus.blockedBands.Add(item);
                }
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            return tbl;
        }
        /// <summary>
        /// Removes every blocked_bands row with this id, duplicates included; unlike the lookups,
        /// the id is not trimmed, so it must match the stored text exactly.
        /// </summary>
        public static void DeleteBBRow(string bandToDelete)
        {
            try
            {

                using (SQLiteConnection sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
                {
                    sess.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM [blocked_bands] WHERE blocked_band_id=@band_id", sess))
                    {
                        cmd.Parameters.AddWithValue("@band_id", bandToDelete);
                        cmd.ExecuteNonQuery();
                    }
                    sess.Close();
                }
            }
            catch (SystemException exp)
            {
                log.Info(string.Format("An error occurred: {0}", exp.Message));
            }
        }
        /// <summary>
        /// Returns true when the trimmed band id already has at least one blocked_bands row; a
        /// query failure leaves count at 0 and reports false.
        /// </summary>
        public static bool CheckBBForDuplicate(string bandToCheck)
        {
            bool duplicate = false;
            int count = 0;
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM [blocked_bands] WHERE [blocked_band_id]=@band_id";
                // Trimming here means " 123 " and "123" are treated as the same band; stored ids
                // are compared as written.
                command.Parameters.AddWithValue("@band_id", bandToCheck.Trim());
                command.CommandType = System.Data.CommandType.Text;
                count = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            if (count > 0)
            {
                duplicate = true;
            }
            return duplicate;
        }
        /// <summary>
        /// Returns (blocked, inWarranty) for a band; each part comes from its own query and
        /// connection.
        /// </summary>
        public static Tuple<bool, bool> IsBandBlocked(string bandToCheck)
        {
            bool blocked = false;
            bool inWarranty = false;
            int count = 0;
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM [blocked_bands] WHERE [blocked_band_id]=@band_id";
                command.Parameters.AddWithValue("@band_id", bandToCheck.Trim());
                command.CommandType = System.Data.CommandType.Text;
                count = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();

            }
            if (count > 0)
            {
                blocked = true;
            }
            // Called even when the band is not blocked; with no matching row IsBandInWarranty
            // yields false, so the pair is then (false, false).
            inWarranty = IsBandInWarranty(bandToCheck);
            return Tuple.Create(blocked, inWarranty);
        }
        /// <summary>
        /// Inserts a new blocked_bands row with the given warranty flag and current local time; it
        /// does not check for an existing entry, so callers wanting one row per band check
        /// CheckBBForDuplicate first.
        /// </summary>
        public static void BlockBand(string blocked_band_id, bool in_warranty)
        {
            SQLiteConnection sess = null;
            string sql = "SELECT * FROM [blocked_bands]";
            string connectionString = Properties.Settings.Default.Database2ConnectionString;
            try
            {
                log.Info("Blocked - Writing the database: " + blocked_band_id + in_warranty);
                sess = new SQLiteConnection(connectionString);
                sess.Open();
                var tbl = new DataTable();
                using var command = sess.CreateCommand();
                // Parameters @a1..@a3 map in order to blocked_band_id, in_warranty and
                // date_created.
                command.CommandText = "INSERT INTO [blocked_bands] ([blocked_band_id], [in_warranty], [date_created]) VALUES (@a1, @a2, @a3)";
                command.Parameters.AddWithValue("@a1", blocked_band_id);
                // The bool is passed as is; the provider stores it in the INTEGER column, and
                // IsBandInWarranty reads it back through Convert.ToBoolean.
                command.Parameters.AddWithValue("@a2", in_warranty);
                command.Parameters.AddWithValue("@a3", DateTime.Now);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info("Blocked Bands Writing Error " + ex);
            }
            finally
            {
                sess.Close();
            }
        }
        /// <summary>
        /// Reads in_warranty for a band; with several rows ExecuteScalar returns the first one
        /// SQLite yields.
        /// </summary>
        public static bool IsBandInWarranty(string bandToCheck)
        {
            bool inWarranty = false;
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();

                command.CommandText = "SELECT [in_warranty] FROM [blocked_bands] WHERE [blocked_band_id]=@band_id";
                command.CommandType = System.Data.CommandType.Text;
                command.Parameters.AddWithValue("@band_id", bandToCheck.Trim());
                // With no matching row ExecuteScalar returns null, and Convert.ToBoolean(null)
                // gives false; a stored 1 gives true.
                inWarranty = Convert.ToBoolean(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            return inWarranty;
        }


        /// <summary>
        /// Returns the oldest swipe not yet posted as (found, id, user, band, created, posted flag,
        /// text); found is false when there is none.
        /// </summary>
        public static Tuple<bool, int, string, string, DateTime, int, string> GetSwipeData()
        {
            bool found = false;
            int session_data_id = 0;
            string user_id = "";
            string band_id = "";
            DateTime date_created = DateTime.Now;
            int swipe_posted = 0;
            string swipe_text = "";

            // Ordering by date_created is a text sort, so it follows time order only when the
            // stored swipe times share a year-first layout.
            string sql = "SELECT * FROM [session_data] WHERE swipe_posted=0 Order by date_created";

            using (SQLiteConnection sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
            {
                try
                {
                    SQLiteCommand command = new SQLiteCommand(sql, sess);
                    sess.Open();

                    // SingleRow tells the provider only the first row is wanted, so the loop body
                    // runs at most once.
                    SQLiteDataReader r = command.ExecuteReader(CommandBehavior.SingleRow);
                    while (r.Read())
                    {
                        session_data_id = Convert.ToInt32(r["session_data_id"]);
                        user_id = (string)r["user_id"];
                        band_id = (string)r["band_id"];
                        // Parsing uses the current culture; text it cannot parse throws, is
                        // logged, and leaves found false although id, user and band have already
                        // been set.
                        date_created = Convert.ToDateTime(r["date_created"]);
                        swipe_posted = Convert.ToInt32(r["swipe_posted"]);
                        swipe_text = (string)r["swipe_text"];
                        found = true;
                    }
                    r.Close();
                    r.Dispose();

                }
                catch (Exception ex)
                {
                    log.Info("Error " + ex);
                }
                finally
                {
                    sess.Close();
                }
            }
            // When nothing was read, date_created is the current local time rather than a stored
            // value.
            return Tuple.Create(found, session_data_id, user_id, band_id, date_created, swipe_posted, swipe_text);
        }


        /// <summary>
        /// Wipes every session row, empties the Posted, Download and Upload folders, then restarts
        /// the application.
        /// </summary>
        public static void ClearSessionDataTable()
        {
            log.Info("Clear session_data table command received");
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                command.CommandText = "DELETE FROM [session_data]";
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info("Clear session_data table command failed" + ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            // Files are deleted even if the table delete failed, since the catch only logs.
            DeleteFolderContents();
            // Application.Restart closes the application and starts a new instance, so this call
            // ends the current run.
            Application.Restart();
        }

        /// <summary>
        /// Deletes all blocked bands; the ParseBandStatus cache keeps its entries until
        /// UpdateBBTable is called again.
        /// </summary>
        public static void ClearBlockedBandsTable()
        {
            log.Info("Clear blocked_bands table command received");
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();
                using var command = sess.CreateCommand();
                command.CommandText = "DELETE FROM [blocked_bands]";
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info("Clear blocked_bands table command failed" + ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Deletes every not-yet-downloaded row for the band, whatever its swipe_text, then shows
        /// the swipe prompt.
        /// </summary>
        public static void DeleteSessionDataRow(string bandToDelete)
        {
            // The input carries a six-character prefix that is dropped: "delete" + "A1" becomes
            // "A1", as built in CheckForActiveDuplicate; an input shorter than six characters
            // throws before the try block.
            bandToDelete = bandToDelete.Substring(6);
            log.Info("Delete row from session_data for band = " + bandToDelete);
            try
            {

                using (SQLiteConnection sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
                {
                    sess.Open();
                    // Rows with a bin file are kept, so completed sessions for the band survive.
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM [session_data] WHERE [bin_file]='none' AND band_id=@band_id", sess))
                    {
                        cmd.Parameters.AddWithValue("@band_id", bandToDelete.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    sess.Close();
                }
                MainForm.RequestUpdateInfoLabel(GlobalStrings.PleaseSwipeCardText, 5000);

            }
            catch (SystemException exp)
            {
                log.Info(string.Format("An error occurred trying to delete row from session_data for band = " + bandToDelete + " " + exp.Message));
            }
        }
        /// <summary>
        /// Same as DeleteSessionDataRow but removes only rows still reading 'Band Activated OK';
        /// redocked rows stay.
        /// </summary>
        public static void DeleteSessionDataRowActivationOK(string bandToDelete, bool showSwipePrompt = true)
        {
            bandToDelete = bandToDelete.Substring(6);
            log.Info("Delete row from session_data for band = " + bandToDelete);
            try
            {

                using (SQLiteConnection sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
                {
                    sess.Open();
                    // A 'Band Redocked' row is counted by CheckForActiveDuplicate yet not removed
                    // here, so such a band stays a duplicate on the next check.
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM [session_data] WHERE [bin_file]='none' AND [swipe_text] = 'Band Activated OK' AND band_id=@band_id", sess))
                    {
                        cmd.Parameters.AddWithValue("@band_id", bandToDelete.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    sess.Close();
                }
                // Callers pass false to delete without replacing the current info label text.
                if (showSwipePrompt)
                {
                    MainForm.RequestUpdateInfoLabel(GlobalStrings.PleaseSwipeCardText, 5000);
                }
            }
            catch (SystemException exp)
            {
                log.Info(string.Format("An error occurred trying to delete row from session_data for band = " + bandToDelete + " " + exp.Message));
            }
        }

        /// <summary>
        /// Deletes one session row by its id, given as text, and shows the swipe prompt.
        /// </summary>
        public static void DeleteSessionDataRowFromSessionID(string sessionID)
        {
            log.Info("Delete row from session_data for session_data_id = " + sessionID);
            try
            {

                using (SQLiteConnection sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
                {
                    sess.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM [session_data] WHERE [session_data_id]=@session_data_id", sess))
                    {
                        // The id is bound as trimmed text; SQLite's integer affinity on the key
                        // column converts numeric text such as "42" before comparing.
                        cmd.Parameters.AddWithValue("@session_data_id", sessionID.Trim());
                        cmd.ExecuteNonQuery();
                    }
                    sess.Close();
                }
                MainForm.RequestUpdateInfoLabel(GlobalStrings.PleaseSwipeCardText, 5000);

            }
            catch (SystemException exp)
            {
                log.Info(string.Format("An error occurred trying to delete row from session_data for session_data_id = " + sessionID + " " + exp.Message));
            }
        }

        /// <summary>
        /// Writes every blocked_bands row to the log as one comma-separated line per row.
        /// </summary>
        public static void CopyBlockedBandsTableToLogFile()
        {
            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                command.CommandText = "SELECT * FROM [blocked_bands]";
                command.CommandType = System.Data.CommandType.Text;
                var reader = command.ExecuteReader();


                while (reader.Read())
                {
                    string rowId = Convert.ToString(reader["Id"]);
                    string blockedBandId = Convert.ToString(reader["blocked_band_id"]);
                    string inWarranty = Convert.ToString(reader["in_warranty"]);
                    string dateCreated = Convert.ToString(reader["date_created"]);
                    log.Info(string.Format("blocked_bands data, {0}, {1}, {2}, {3}", rowId, blockedBandId, inWarranty, dateCreated));

                }
                reader.Close();

            }
            catch (Exception ex)
            {
                log.Info("Error with blocked_bands datacopy to Log " + ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Logs up to the 1000 newest session rows, either all rows or only MK3-style active ones
        /// when active is true.
        /// </summary>
        public static void CopySessionDataTableToLogFile(bool active)
        {
            SQLiteConnection sess = null;
            try
            {


                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                if (active)
                {
                    // The active filter matches only 'Band Activated OK', so in MK4 mode redocked
                    // bands are not included in this dump.
                    command.CommandText = "SELECT * FROM [session_data] WHERE [bin_file]='none' AND [swipe_text]='Band Activated OK' ORDER BY [session_data_id] DESC LIMIT 1000";
                }
                else
                {
                    command.CommandText = "SELECT * FROM [session_data] ORDER BY [session_data_id] DESC LIMIT 1000";
                }
                command.CommandType = System.Data.CommandType.Text;

                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string sessionDataId = Convert.ToString(reader["session_data_id"]);
                    string userId = Convert.ToString(reader["user_id"]);
                    string bandId = Convert.ToString(reader["band_id"]);
                    string swipePosted = Convert.ToString(reader["swipe_posted"]);
                    string swimPosted = Convert.ToString(reader["swim_posted"]);
                    string swipeText = Convert.ToString(reader["swipe_text"]);
                    string binFile = Convert.ToString(reader["bin_file"]);
                    string eorTrigger = Convert.ToString(reader["eor_trigger"]);
                    string bandType = Convert.ToString(reader["band_type"]);
                    string poolLength = Convert.ToString(reader["pool_length"]);
                    string dateCreated = Convert.ToString(reader["date_created"]);
                    string dateDocked = Convert.ToString(reader["date_docked"]);
                    string dateDownloaded = Convert.ToString(reader["date_downloaded"]);
                    // The user id goes through LogSafe.Card before logging; the line has fourteen
                    // placeholders for thirteen columns, so dateCreated fills two of them.
                    log.Info(string.Format("session_data data, {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}", sessionDataId, LogSafe.Card(userId), bandId, swipePosted, swimPosted, swipeText, binFile, eorTrigger, bandType, poolLength, dateCreated, dateCreated, dateDocked, dateDownloaded));

                }
                reader.Close();
            }
            catch (Exception ex)
            {
                log.Info("Error with session_data datacopy to Log " + ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Deletes the files, not subfolders, in Posted, Download and Upload in that order.
        /// </summary>
        public static void DeleteFolderContents()
        {
            try
            {
                string postedFolder = AppPaths.Root + @"/Posted/";
                string downloadFolder = AppPaths.Root + @"/Download/";
                string uploadFolder = AppPaths.Root + @"/Upload/";
                // One exception stops the whole method: a missing Posted folder throws from
                // GetFiles, and Download and Upload are then left untouched.
                DirectoryInfo postedDir = new DirectoryInfo(postedFolder);
                foreach (FileInfo file in postedDir.GetFiles())
                {
                    file.Delete();
                    log.Info("Deleted files in Posted");
                }
                DirectoryInfo downloadDir = new DirectoryInfo(downloadFolder);
                foreach (FileInfo file in downloadDir.GetFiles())
                {
                    file.Delete();
                    log.Info("Deleted files in Download");
                }
                DirectoryInfo uploadDir = new DirectoryInfo(uploadFolder);
                foreach (FileInfo file in uploadDir.GetFiles())
                {
                    file.Delete();
                    log.Info("Deleted files in Upload");
                }
            }
            catch (Exception ex)
            {
                log.Info("Error deleting files in Upload/Download/Posted:" + ex);
            }

        }

        /// <summary>
        /// Deletes the files directly inside Posted only; subfolders are not touched.
        /// </summary>
        public static void DeletePostedFolderContents()
        {
            try
            {
                string postedFolder = AppPaths.Root + @"/Posted/";
                DirectoryInfo dir = new DirectoryInfo(postedFolder);
                foreach (FileInfo file in dir.GetFiles())
                {
                    file.Delete();
                    log.Info("Deleted files in Posted");
                }
            }
            catch (Exception ex)
            {
                log.Info("Error deleting files in Posted:" + ex);
            }
        }
        /// <summary>
        /// Moves a session file from Posted back to Upload; the command text starts with a
        /// four-character prefix that is dropped, leaving the bare name without ".bin".
        /// </summary>
        public static void RePostDataForPeerAddressFile(string str)
        {
            // An input shorter than four characters throws here, before the name check.
            string filename = str[4..];
            if (!IsPlainFileName(filename))
            {
                log.Warn("Ignoring post command, not a plain file name: " + filename);
                return;
            }
            string pathDir = AppPaths.Root + @"/Upload/" + filename + @".bin";
            CommonFunctions.MoveFile(AppPaths.Root + @"/Posted/" + filename + @".bin", pathDir);
        }

        /// <summary>
        /// True when name is a bare file name with no path segments and not "."/"..". Guards against
        /// path traversal (e.g. ".."+"/" -> "../") by restricting to plain names.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            // The explicit '/', '\\' and ':' test matters because on non-Windows systems
            // GetInvalidFileNameChars does not include '\\' or ':'.
            return !string.IsNullOrWhiteSpace(name)
                && name != "."
                && name != ".."
                && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        /// <summary>
        /// Moves a session file from Upload to Posted, the reverse of the repost methods.
        /// </summary>
        public static void moveUploadFile(string str)
        {
            // Drops a fourteen-character prefix, the length of "moveuploadfile"; input shorter
            // than that throws here.
            string filename = str[14..];
            if (!IsPlainFileName(filename))
            {
                log.Warn("Ignoring moveuploadfile command, not a plain file name: " + filename);
                return;
            }
            string pathFile = AppPaths.Root + @"/Upload/" + filename + @".bin";
            string pathDir = AppPaths.Root + @"/Posted/" + filename + @".bin";
            CommonFunctions.MoveFile(pathFile, pathDir);
        }
        /// <summary>
        /// Moves a file from Posted back to Upload and sets swim_posted back to 0 on the row whose
        /// id equals the file name.
        /// </summary>
        public static void RePostDataForSessionID(string str)
        {
            string filename = str[4..];
            if (!IsPlainFileName(filename))
            {
                log.Warn("Ignoring post command, not a plain file name: " + filename);
                return;
            }
            // The file name is taken to be the session_data_id, which the update below relies on.
            string pathFile = AppPaths.Root + @"/Posted/" + filename + @".bin";
            string pathDir = AppPaths.Root + @"/Upload/" + filename + @".bin";
            CommonFunctions.MoveFile(pathFile, pathDir);
            log.Info("Set swim_posted to false = " + filename);

            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                command.CommandText = "UPDATE [session_data] SET [swim_posted]=0 WHERE session_data_id=@session_data_id";
                // The name is bound as text; when it is not numeric it matches no integer id and
                // no row changes, though the file has already been moved.
                command.Parameters.AddWithValue("@session_data_id", filename);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Inserts a new session row for a swipe, with the band id built in one of two formats and
        /// 'none' in the fields later updates search on.
        /// </summary>
        public static void WriteSwipeToDatabase(string swipeText, int bandSerial, short bandID, string peer, int bandVersion, string id, bool MK4band, string swipeTime, int bandTimesUsed)
        {
            SQLiteConnection sess = null;
            string sql = "SELECT * FROM [session_data]";
            string connectionString = Properties.Settings.Default.Database2ConnectionString;

            string band_id;

            // MK4 bands get a composite id, others the id from CommonFunctions.GenerateLegacyID;
            // other queries match band_id exactly, so the same format must be used when the band
            // is looked up later.
            if (MK4band)
            {
                // Example: peer "P1", bandID 12, bandVersion 3, bandTimesUsed 7 give "P1:12:3:7";
                // the times-used part makes each reuse of a band a different id.
                band_id = peer + ":" + bandID.ToString() + ":" + bandVersion.ToString() + ":" + bandTimesUsed.ToString();
            }
            else
            {
                band_id = CommonFunctions.GenerateLegacyID(bandSerial, bandID);
            }

            try
            {

                sess = new SQLiteConnection(connectionString);
                sess.Open();
                var tbl = new DataTable();
                using var command = sess.CreateCommand();

                //write this swipe to the new database.
                command.CommandText = "INSERT INTO [session_data] ([user_id], [band_id], [swipe_posted], [swim_posted], [swipe_text], [bin_file], [pool_length], [date_created], [date_docked], [date_downloaded], [eor_trigger], [band_type]) VALUES (@k2, @k3, @k6, @k8, @k9, @kbin, @k10, @k11, @k12, @k13, '', '')";
                command.Parameters.AddWithValue("@k2", id);
                command.Parameters.AddWithValue("@k3", band_id);
                command.Parameters.AddWithValue("@k6", 0);
                command.Parameters.AddWithValue("@k8", 0);
                command.Parameters.AddWithValue("@k9", swipeText);
                // 'none' in bin_file, date_docked and date_downloaded marks the row active,
                // undocked and undownloaded for every other query in this class.
                command.Parameters.AddWithValue("@kbin", "none");
                // The pool length in force at swipe time is stored with the row, so a later
                // settings change does not alter earlier sessions.
                command.Parameters.AddWithValue("@k10", Properties.Settings.Default.currentLength);
                command.Parameters.AddWithValue("@k11", swipeTime);
                command.Parameters.AddWithValue("@k12", "none");
                command.Parameters.AddWithValue("@k13", "none");
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info("Error " + ex);
            }
            finally
            {
                sess.Close();
            }
        } //end write swipe to database

        /// <summary>
        /// Same insert as WriteSwipeToDatabase but always with the legacy band id and no MK4
        /// fields.
        /// </summary>
        public static void ManualWriteSwipeToDatabase(string swipeText, int bandSerial, short bandID, string id, string swipe_time)
        {
            SQLiteConnection sess = null;
            string sql = "SELECT * FROM [session_data]";
            string connectionString = Properties.Settings.Default.Database2ConnectionString;

            // Manual entries therefore match only lookups that use GenerateLegacyID's format,
            // never the MK4 composite id.
            string band_id = CommonFunctions.GenerateLegacyID(bandSerial, bandID);


            try
            {

                sess = new SQLiteConnection(connectionString);
                sess.Open();
                var tbl = new DataTable();
                using var command = sess.CreateCommand();

                //write this swipe to the new database.
                command.CommandText = "INSERT INTO [session_data] ([user_id], [band_id], [swipe_posted], [swim_posted], [swipe_text], [bin_file], [pool_length], [date_created], [date_docked], [date_downloaded], [eor_trigger], [band_type]) VALUES (@k2, @k3, @k6, @k8, @k9, @kbin, @k10, @k11, @k12, @k13, '', '')";
                command.Parameters.AddWithValue("@k2", id);
                command.Parameters.AddWithValue("@k3", band_id);
                command.Parameters.AddWithValue("@k6", 0);
                command.Parameters.AddWithValue("@k8", 0);
                command.Parameters.AddWithValue("@k9", swipeText);
                command.Parameters.AddWithValue("@kbin", "none");
                command.Parameters.AddWithValue("@k10", Properties.Settings.Default.currentLength);
                command.Parameters.AddWithValue("@k11", swipe_time);
                command.Parameters.AddWithValue("@k12", "none");
                command.Parameters.AddWithValue("@k13", "none");
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();

                SQLiteDataAdapter adapter = new SQLiteDataAdapter(sql, sess);
                adapter.Fill(tbl);
            }
            catch (Exception ex)
            {
                log.Info("Error " + ex);
            }
            finally
            {
                sess.Close();
            }
        } //end write swipe to database

        /// <summary>
        /// Replaces user_id with "ERASED" on rows older than 30 days, except rows still reading
        /// 'Band Activated OK'.
        /// </summary>
        public static void RemoveSessionDataUserID()
        {
            // The cut-off is 30 days before the current local time, in the same year-first layout
            // used for date_docked.
            DateTime inputDate = DateTime.Now.AddDays(-30);
            string inputDateString = inputDate.ToString("yyyy/MM/dd HH:mm:ss zz00");

            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                // The less-than test compares text, so it orders by time only where date_created
                // starts with the year in the same layout; activated bands keep their user so the
                // band can still be tied to its wearer.
                command.CommandText = "UPDATE [session_data] SET [user_id]=@user_id WHERE [date_created]<@input_date AND [swipe_text]<>'Band Activated OK'";
                command.Parameters.AddWithValue("@user_id", "ERASED");
                command.Parameters.AddWithValue("@input_date", inputDateString);
                command.CommandType = System.Data.CommandType.Text;
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
        }

        /// <summary>
        /// Reports whether the band already has an active row and, if so, deletes its 'Band
        /// Activated OK' rows as a side effect.
        /// </summary>
        public static bool CheckForActiveDuplicate(string bandToCheck, bool showSwipePrompt = true)
        {
            bool duplicate = false;
            int count = 0;

            SQLiteConnection sess = null;
            try
            {
                sess = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString);
                sess.Open();

                using var command = sess.CreateCommand();
                // Counts both activated and redocked rows with no bin file; the swipe_posted
                // filter used in MK4 queries is not applied.
                command.CommandText = "SELECT COUNT(*) FROM [session_data] WHERE [band_id]=@band_ID AND [bin_file] = 'none' AND ([swipe_text] = 'Band Activated OK' OR [swipe_text] = 'Band Redocked')";
                command.Parameters.AddWithValue("@band_id", bandToCheck);
                command.CommandType = System.Data.CommandType.Text;
                count = Convert.ToInt32(command.ExecuteScalar());
            }
            catch (Exception ex)
            {
                log.Info(ex.ToString());
            }
            finally
            {
                sess.Close();
            }
            if (count > 0)
            {
                duplicate = true;
                log.Info(count.ToString() + " duplicate row(s) detected");
                // The "delete" prefix is six characters, which DeleteSessionDataRowActivationOK
                // strips off again.
                string deleteCommand = "delete" + bandToCheck;
                log.Info("Delete duplicate row = " + deleteCommand);
                // The prompt flag is passed through so a silent check also deletes silently; true
                // is returned even though any redocked rows remain.
                DeleteSessionDataRowActivationOK(deleteCommand, showSwipePrompt);
            }
            else
            {
                log.Info(count.ToString() + " duplicate rows detected");
            }
            return duplicate;
        }
    }
}
