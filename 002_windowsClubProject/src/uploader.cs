/*
 * Sends swim session data from the dock to the upload API on a background thread. Each pass of
 * UploaderThread picks one source. Nothing is sent while DockAuth.SignInNeeded is set. In MK4
 * legacy mode it sends the first .bin file in the Upload folder; otherwise it sends the oldest
 * unposted session_data row's bin file with a JSON header. The Get* helpers pass one record to the
 * loop through the public static fields, which are read right after the helper fills them. A pass
 * that sends data waits 20 seconds before the next; other passes wait 10, until UploaderReset is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using windowsClubProject.Platform;
using windowsClubProject.Posts;
using System.Linq;

namespace windowsClubProject
{
    public class Uploader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static ManualResetEvent UploaderReset = new ManualResetEvent(false);

        public static List<byte> rawBytes = new List<byte>();
        public static string postAddress = "";
        public static int responseCode = 0;
        public static string uploadPath = "";
        public static string postedPath = "";
        public static int posted;
        /// <summary>
        /// These fields hold the last record read. They keep the previous record's values when a
        /// read finds nothing or fails part-way.
        /// </summary>
        public static int session_data_id;
        public static string user_id;
        public static string band_id;
        public static string date_created;
        public static string date_docked;
        public static string date_downloaded;
        public static string swipe_text;
        public static string bin_file;
        public static string MK4binFileToUpload = "";
        public static string eor_trigger;
        public static string pool_length;
        public static string band_type;
        /// <summary>
        /// Number of .bin files seen in the latest Upload folder scan.
        /// </summary>
        public static int filesToUploadCount = 0;

        public static void UploaderThread()
        {
            // Both paths are built once, when the thread starts.
            uploadPath = AppPaths.Root + "/Upload";
            postedPath = AppPaths.Root + "/Posted";

            int sleepTime = 0;
            do
            {
                sleepTime = 10000;

                // Swim uploads are held back while the station needs signing in
                // (the data is not dropped - it uploads once the dock is signed back in).
                if (DockAuth.SignInNeeded)
                {
                    int held = 0;
                    // A missing or unreadable folder simply reports 0 waiting files.
                    try { held = Directory.GetFiles(uploadPath).Length; } catch { }
                    LogLevels.InfoEvery(log, "uploads held", TimeSpan.FromMinutes(10),
                        "Holding back swim uploads: the docking station needs signing in (" + held.ToString() + " files waiting)");
                }
                else if (Properties.Settings.Default.dockLegacyMode == "MK4")
                {
                    // Returns the first name Directory.GetFiles lists, or an empty string when
                    // there is none. The whole raw file is sent with session id 0.
                    MK4binFileToUpload = GetBinFileNameMK4();
                    if (!MK4binFileToUpload.Equals(""))
                    {
                        log.Info("I have a MK4 file to upload via S3 PUT - " + MK4binFileToUpload);
                        uploaderS3.PutSwimDataViaApi(MK4binFileToUpload, "CB08", 0); // Send to lambda for formatting - send raw bin file
                        sleepTime = 20000;
                    }
                }
                else
                {

                    // Fills the static fields from one row, and the rest of this branch reads
                    // them.
                    if (GetPosterDataLegacy()) // Look for rows that have not posted/ need posting
                    {
                        log.Info("I have data ready to upload");

                        // userId is the pool_ID setting, a fixed literal and the row's user_id
                        // joined together.
                        JObject headerJson = new JObject(
                            new JProperty("userId", Properties.Settings.Default.pool_ID + "222S" + user_id),
                            new JProperty("bandId", band_id),
                            new JProperty("dockSerial", DockStatus.serial.ToString()),
                            new JProperty("poolLength", pool_length),
                            new JProperty("eorTrigger", eor_trigger),
                            new JProperty("dateCreated", date_created),
                            new JProperty("dateDocked", date_docked),
                            new JProperty("bandVersion", band_type)

                            );
                        string jsonCard = headerJson.ToString();
                        log.Info(LogSafe.JsonCard(jsonCard, "userId"));
                        // The JSON is copied into a fixed 1000-byte header, and the bytes after it
                        // stay zero.
                        byte[] header = new byte[1000];
                        byte[] headerTemp = System.Text.Encoding.UTF8.GetBytes(jsonCard);
                        Array.Copy(headerTemp, 0, header, 0, headerTemp.Length);

                        // This always logs 1000, the buffer size, not the length of the JSON.
                        log.Info("Header bytes lengths " + header.Length);

                        int bandModelNumber = 0;
                        // An empty band_type counts as 60. Checked top-down: under 16 gives CB03,
                        // 82 and up CB07, 60–81 CB06, 50–59 CB05 and 31–49 CB04, while 16–30
                        // leaves the model empty. So "55" gives CB05 and "" gives CB06.
                        if (band_type.Equals("")) { bandModelNumber = 60; } else { bandModelNumber = Int32.Parse(band_type); }
                        string bandModel = "";
                        if (bandModelNumber < 16)
                        {
                            bandModel = "CB03";
                        }
                        else if (bandModelNumber >= 82)
                        {
                            bandModel = "CB07";
                        }
                        else if (bandModelNumber >= 60)
                        {
                            bandModel = "CB06";
                        }
                        else if (bandModelNumber >= 50)
                        {
                            bandModel = "CB05";
                        }
                        else if (bandModelNumber > 30)
                        {
                            bandModel = "CB04";
                        }
                        // The bin file is named after the row id, so id 42 sends Upload/42.bin.
                        uploaderS3.PutSwimDataViaApi(uploadPath + "/" + session_data_id.ToString() + ".bin", bandModel, session_data_id, header, band_id);
                        sleepTime = 20000;
                    }
                }
            } while (!UploaderReset.WaitOne(sleepTime));
            log.Info("Closing thread");

        }

        private static string GetBinFileNameMK4()
        {
            string[] uploadFiles = Directory.GetFiles(uploadPath, "*.bin");
            string fileToUpload = "";

            filesToUploadCount = uploadFiles.Length;
            LogLevels.Trace(log, "Look for MK4 bin files for S3 PUT: " + filesToUploadCount.ToString() + " files in Upload folder");

            if (uploadFiles.Length != 0)
            {
                fileToUpload = uploadFiles.First();
            }

            return fileToUpload;
        }

        /// <summary>
        /// Reads the fixed header of the first .bin file into the shared fields and returns its
        /// name. It returns an empty string when the folder has no .bin files.
        /// </summary>
        private static string GetPosterDataMK4()
        {
            string[] uploadFiles = Directory.GetFiles(uploadPath, "*.bin");
            string fileToUpload = "";

            filesToUploadCount = uploadFiles.Length;
            LogLevels.Trace(log, "Look for MK4 records to post: " + filesToUploadCount.ToString() + " files in Upload folder");

            if (uploadFiles.Length != 0)
            {
                fileToUpload = uploadFiles.First();

                // Reads up to 235 bytes of header; the fields start at offset 6.
                byte[] rawData = new byte[235];
                int headerIndex = 6;
                byte[] bandVersion = new byte[6];
                byte[] bandID = new byte[6];
                byte[] serialnumber = new byte[50];
                byte[] bandDatestring = new byte[25];
                byte[] downloadMS = new byte[10];
                byte[] indexTag = new byte[2];
                byte[] downloadS = new byte[25];

                using (FileStream fs = new FileStream(fileToUpload,
                                   FileMode.Open,
                                   FileAccess.Read))
                {

                    try
                    {
                        int bytesToRead = rawData.Length;
                        int bytesRead = 0;
                        // Read may return fewer bytes than asked, so this loops until the buffer
                        // is full or the file ends. A short file leaves the rest of the buffer
                        // zero.
                        while (bytesToRead > 0)
                        {
                            int n = fs.Read(rawData, bytesRead, bytesToRead);
                            if (n == 0)
                                break;

                            bytesRead += n;
                            bytesToRead -= n;
                        }

                        // Offsets: version 6–11, band id 12–17, serial 18–67, band date 68–92,
                        // download ms 93–102, index tag 103–104, download time 105–129.
                        Array.Copy(rawData, headerIndex, bandVersion, 0, bandVersion.Length);
                        headerIndex = headerIndex + bandVersion.Length;
                        Array.Copy(rawData, headerIndex, bandID, 0, bandID.Length);
                        headerIndex = headerIndex + bandID.Length;
                        Array.Copy(rawData, headerIndex, serialnumber, 0, serialnumber.Length);
                        headerIndex = headerIndex + serialnumber.Length;
                        Array.Copy(rawData, headerIndex, bandDatestring, 0, bandDatestring.Length);
                        headerIndex = headerIndex + bandDatestring.Length;
                        Array.Copy(rawData, headerIndex, downloadMS, 0, downloadMS.Length);
                        headerIndex = headerIndex + downloadMS.Length;
                        Array.Copy(rawData, headerIndex, indexTag, 0, indexTag.Length);
                        headerIndex = headerIndex + indexTag.Length;
                        Array.Copy(rawData, headerIndex, downloadS, 0, downloadS.Length);

                        // The tag is read as a 16-bit integer in machine byte order, minus 1. On a
                        // little-endian host, bytes 05 00 give 4.
                        session_data_id = BitConverter.ToInt16(indexTag, 0) - 1;
                        user_id = System.Text.Encoding.UTF8.GetString(serialnumber);
                        // Gives hex pairs joined by hyphens, such as 0A-1B-2C-3D-4E-5F.
                        band_id = BitConverter.ToString(bandID, 0, bandID.Length);
                        date_created = System.Text.Encoding.UTF8.GetString(bandDatestring);
                        // The docked and downloaded dates both come from the same bytes. The date
                        // strings keep their zero padding; only user_id is stripped of it below.
                        date_docked = System.Text.Encoding.UTF8.GetString(downloadS);
                        date_downloaded = System.Text.Encoding.UTF8.GetString(downloadS);
                        eor_trigger = CommonFunctions.DecodeEORmk4(Convert.ToInt16(bandVersion[0]));
                        // Version bytes 4 and 5 hold the pool length in tenths, so 250 becomes
                        // "25.0". Byte 0 feeds the end-of-rep decode and byte 3 is the band type.
                        double poolLengthValue = BitConverter.ToInt16(new byte[2] { bandVersion[4], bandVersion[5] }, 0);
                        poolLengthValue = poolLengthValue / 10;
                        pool_length = poolLengthValue.ToString("0.0");
                        band_type = Convert.ToInt16(bandVersion[3]).ToString();
                        user_id = user_id.Replace("\0", string.Empty);
                    }
                    catch (Exception e)
                    {
                        // A failed read is logged, but the file name is still returned, with the
                        // shared fields only partly updated or not at all.
                        log.Info("Error reading bin file " + e);
                    }

                    finally
                    {
                        fs.Close();
                    }

                }
            }

            return fileToUpload;
        }
        /// <summary>
        /// Returns true only when a row was read in full. SingleRow limits the read to the oldest
        /// row with swim_posted 0 and a bin file. A NULL in a string column or a database error is
        /// logged and gives false.
        /// </summary>
        private static bool GetPosterDataLegacy()
        {
            LogLevels.Trace(log, "Look for records to post");
            bool result = false;
            string sql = "SELECT * FROM [session_data] WHERE [swim_posted]=0 and [bin_file]!='none' ORDER BY [date_created]"; //get oldest unposted row first
            using (SQLiteConnection sqlCon = new SQLiteConnection(Properties.Settings.Default.Database2ConnectionString))
            {
                try
                {
                    using SQLiteCommand sqlCmd = new SQLiteCommand(sql, sqlCon);
                    sqlCon.Open();
                    using SQLiteDataReader sqlReader = sqlCmd.ExecuteReader(CommandBehavior.SingleRow);
                    while (sqlReader.Read())
                    {
                        session_data_id = Convert.ToInt32(sqlReader["session_data_id"]);
                        user_id = (string)sqlReader["user_id"];
                        band_id = (string)sqlReader["band_id"];
                        date_created = (string)sqlReader["date_created"];
                        date_docked = (string)sqlReader["date_docked"];
                        date_downloaded = (string)sqlReader["date_downloaded"];
                        posted = Convert.ToInt32(sqlReader["swipe_posted"]);
                        swipe_text = (string)sqlReader["swipe_text"];
                        bin_file = (string)sqlReader["bin_file"];
                        eor_trigger = (string)sqlReader["eor_trigger"];
                        pool_length = (string)sqlReader["pool_length"];
                        band_type = (string)sqlReader["band_type"];
                        result = true;
                    }
                    sqlReader.Close(); sqlReader.Dispose();
                }
                catch (Exception e)
                {
                    log.Info("Error " + e);
                }
                finally
                {
                    sqlCon.Close();
                }
            }
            return result;
        }
    }
}
