/*
 * Uploads dock log files to the cloud service one at a time from the Logs/UploadLogs staging
 * folder under AppPaths.Root. The copy methods fill that folder with the current hour's log, a
 * whole day's logs, or the logs for one day and hour. Every five seconds, while a dock is
 * connected and postLogData is set, LogfileUploaderThread takes the first .log file there, posts
 * it through PostLogDataToS3 and deletes it after an HTTP 200. postLogData is shared with callers:
 * an empty folder, an exception or a 400 or 401 reply clears it, which stops uploads until it is
 * set again. logLocation holds, for the thread that set it, the Logs folder, or the chosen file's
 * path after getLogFileToUpload runs.
 */
using System.Collections.Generic;
using System.Linq;

namespace windowsClubProject
{
    public class LogfileUploader
    {
        /// <summary>
        /// Signalling this ends LogfileUploaderThread: its five-second WaitOne returns true at
        /// once, and the do/while exits after the current pass.
        /// </summary>
        public static System.Threading.ManualResetEvent LogfileUploaderReset = new System.Threading.ManualResetEvent(false);

        public static List<byte> rawBytes = new List<byte>();
        /// <summary>
        /// This gates the upload loop. Every path that gives up clears it: nothing left to stage, a
        /// lookup, copy or post exception, or a 400 or 401 reply. Uploads then stay off until a
        /// caller sets it again, and ClearUploadFolder only works while it is false.
        /// </summary>
        public static bool postLogData = false;
        public static bool readLogFileSuccess = false;
        public static string postAddress = "";
        public static int responseCode = 0;
        // Each thread has its own logLocation and logFile, so a copy method run by a caller and
        // the uploader thread's lookup and post never overwrite each other's path.
        [System.ThreadStatic] public static string logLocation;
        [System.ThreadStatic] public static string logFile;
        public static string adminRequestor = "";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void LogfileUploaderThread()
        {
            bool exitFlag;
            int post_delay;
            do
            {
                post_delay = 5000;

                // The | binds tighter than &&, so this reads (ComPort.portOpen or
                // MainForm.HIDAttachedState) && postLogData && getLogFileToUpload(). That last
                // call rewrites logLocation, and it only runs when the first two conditions hold.
                if (ComPort.portOpen | MainForm.HIDAttachedState && postLogData && getLogFileToUpload())
                {
                    // The staged copy is deleted only after a 200, so the next pass moves on to
                    // another file. After any other outcome the file stays in UploadLogs and is
                    // tried again five seconds later, if postLogData is still set.
                    if (PostLogDataToS3())
                    {
                        // successfully posted delete the file.
                        try
                        {
                            log.Info("Deleting the posted log file " + logLocation);
                            System.IO.File.Delete(logLocation);

                        }
                        catch
                        {
                            // A file that cannot be deleted is only logged; it stays in UploadLogs
                            // and can be posted again on a later pass.
                            log.Info("unable to delete the posted log file " + logLocation);
                        }
                    }
                }

                exitFlag = LogfileUploaderReset.WaitOne(post_delay);

            } while (!exitFlag);
            log.Info("Closing thread");
        }


        /// <summary>
        /// day and hour must be two-digit strings such as "07" and "14", because LogFilesFor
        /// compares them against zero-padded LastWriteTime fields. Any exception, such as a missing
        /// Logs folder, clears postLogData.
        /// </summary>
        public static void CopySpecificLogFile(string day, string hour)
        {
            try
            {
                logLocation = AppPaths.Root + "/Logs/";
                log.Info("Requesting a post of all log files on day " + day + " and time " + hour);
                CopyToUploadLogs(LogFilesFor(logLocation, day, hour));
            }
            catch (System.Exception exception)
            {
                log.Info("Error picking log file " + exception.Message);
                postLogData = false;                        
            }
        }

        // Names of the log files last written on the given day of the month (and hour,
        // unless hour is null), oldest first.
        public static List<string> LogFilesFor(string folder, string day, string hour)
        {
            // Matching uses only the local LastWriteTime, so month and year are ignored. Day "11"
            // matches files last written on the 11th of any month still in the folder, and a file
            // last written at 10:59 on that day matches hour "10".
            return new System.IO.DirectoryInfo(folder).GetFiles("*.log")
                .Where(file => file.LastWriteTime.Day.ToString("00") == day
                               && (hour == null || file.LastWriteTime.Hour.ToString("00") == hour))
                .OrderBy(file => file.LastWriteTime)
                .Select(file => file.Name)
                .ToList();
        }

        // The dock names the log "dock_log.2021-08-11 10.log" (yyyy-MM-dd HH). Reduce
        // whatever we're handed to letters, digits, '-' and '_' for the uploaded name.
        public static string UploadName(string fileName)
        {
            // Only a trailing ".log", in any case, is cut off; every other character outside
            // letters, digits, '-' and '_' then becomes '_'. For example, "dock_log.yyyy-MM-dd
            // HH.log" gives "dock_log_yyyy-MM-dd_HH". char.IsLetterOrDigit also accepts non-ASCII
            // letters, so they are kept.
            string name = fileName.EndsWith(".log", System.StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - 4)
                : fileName;

            var sb = new System.Text.StringBuilder();
            foreach (char character in name)
                sb.Append(char.IsLetterOrDigit(character) || character == '-' || character == '_' ? character : '_');

            return sb.ToString();
        }

        /// <summary>
        /// Returns false without deleting anything while postLogData is set, so the upload loop
        /// never loses the file it may be posting. Otherwise it deletes every file in the folder,
        /// not just .log files, and a missing folder's exception reaches the caller.
        /// </summary>
        public static bool ClearUploadFolder(string uploadFolder)
        {
            if (postLogData)
                return false;

            foreach (System.IO.FileInfo file in new System.IO.DirectoryInfo(uploadFolder).GetFiles())
                file.Delete();

            return true;
        }

        // Copy these particular files into Logs/UploadLogs, where getLogFileToUpload
        // picks them up to be posted.
        private static void CopyToUploadLogs(List<string> names)
        {
            // An empty list is only logged; the loop below then copies nothing and leaves
            // postLogData as it was.
            if (names.Count == 0)
                log.Info("No log files found for that day and time");

            var uploadFolder = System.IO.Path.Combine(logLocation, "UploadLogs");
            foreach (var name in names)
            {
                log.Info("Copy file " + name + " into the UploadLogs folder");
                CommonFunctions.CopyFile(System.IO.Path.Combine(logLocation, name),
                                         System.IO.Path.Combine(uploadFolder, name));
            }
        }

        public static void CopyCurrentLogFile()
        {
            try
            {
                logLocation = AppPaths.Root + "/Logs/";

                var month = System.DateTime.Now.Month.ToString("00");
                var day = System.DateTime.Now.Day.ToString("00");
                var hour = System.DateTime.Now.Hour.ToString("00");
                // Rebuilds the name of the log for the current hour from "dock_log.", the
                // four-digit year and zero-padded month, day and hour. For example, at 9 a.m. on
                // the 3rd of March the name ends "-03-03 09.log".
                logFile = "dock_log." + System.DateTime.Now.Year.ToString() + "-" + month + "-" + day + " " + hour + ".log";

                log.Info("Copy file " + logFile + " into the UploadLogs folder");

                var uploadFolder = System.IO.Path.Combine(logLocation, "UploadLogs");
                CommonFunctions.CopyFile(logLocation + "/" + logFile, uploadFolder + "/" + logFile);
            }
            catch (System.Exception exception)
            {
                log.Info("Error picking single log file " + exception.Message);
                postLogData = false;
            }
        }

        /// <summary>
        /// Works like CopySpecificLogFile but passes a null hour, so every log last written on that
        /// day of the month is staged, oldest first.
        /// </summary>
        public static void MoveMultipleLogFilesForSetDay(string day)
        {
            try
            {
                logLocation = AppPaths.Root + "/Logs/";

                log.Info("Requesting a post of all log files on day " + day);
                CopyToUploadLogs(LogFilesFor(logLocation, day, null));
            }
            catch (System.Exception exception)
            {
                log.Info("Error picking log file " + exception.Message);
                postLogData = false;
            }
        }


        /// <summary>
        /// Points logLocation at the first .log path that Directory.GetFiles returns from
        /// UploadLogs, and reports whether one was found. An empty folder also clears postLogData,
        /// so the loop stops checking until uploads are requested again.
        /// </summary>
        static bool getLogFileToUpload()
        {
            logLocation = AppPaths.Root + "/Logs/";

            try
            {
                log.Info("Look for log files to upload");
                var files = System.IO.Directory.GetFiles(logLocation + "UploadLogs", "*.log");
                if (files.Length > 0)
                {
                    logLocation = files.First();
                    log.Info("Found log file to upload: " + logLocation);
                    readLogFileSuccess = true;
                }

                else
                {
                    readLogFileSuccess = false;
                    postLogData = false;
                }
            }
            catch (System.Exception exception)
            {
                log.Info("Exception finding a log file to read" + exception.Message);
                postLogData = false;
            }
            return readLogFileSuccess;
        }

        static void BinaryReaderForLogs(string activeLogBeingRead)
        {
            long length = 0;
            int i = 0;

            rawBytes.Clear();
            log.Info("Starting to read log file: " + activeLogBeingRead);
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(activeLogBeingRead, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    using (System.IO.BinaryReader br = new System.IO.BinaryReader(fs))
                    {
                        length = br.BaseStream.Length;
                        log.Info("Size = " + length.ToString());
                        for (; i < length; i++)
                        {
                            rawBytes.Add(br.ReadByte());
                        }
                        readLogFileSuccess = true;
                        log.Info(activeLogBeingRead + " : " +
                            "ReadbinfileSuccess = " + readLogFileSuccess.ToString() +
                            "size of rawBytes = " + rawBytes.Count.ToString());
                    }
                }
            }
            catch (System.Exception exception)
            {
                readLogFileSuccess = false;
                postLogData = false;
                log.Info("Error reading log file " + activeLogBeingRead + " " + exception.Message);
            }
        }

        /// <summary>
        /// Posts the file at logLocation as multipart form field "Data" and returns true only on
        /// HTTP 200. When an HID dock is attached, the dock id in the path and file name is the
        /// first six bytes of DockStatus.dockPeerAddress in BitConverter's hyphenated hex, such as
        /// "0A-1B-2C-3D-4E-5F"; otherwise it is DockStatus.serial. The fileName query becomes
        /// requestor_dockId_uploadName.
        /// </summary>
        static bool PostLogDataToS3()
        {
            var postSuccessful = false;
            try
            {
                responseCode = 0;
                log.Info("Starting log file Poster to Cloud Watch");

                var postAddress = "";
                logFile = UploadName(System.IO.Path.GetFileName(logLocation));
                adminRequestor = adminRequestor.Replace(" ", "_");

                if (MainForm.HIDAttachedState)
                {
                    postAddress = "https://api.melviza.com/v2/dockLogs/" + System.BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6) + "?fileName=" + adminRequestor + "_" + System.BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6) + "_" + logFile;
                }
                else
                {
                    postAddress = "https://api.melviza.com/v2/dockLogs/" + DockStatus.serial.ToString() + "?fileName=" + adminRequestor + "_" + DockStatus.serial.ToString() + "_" + logFile;
                }

                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, postAddress))
                {
                    request.Headers.Authorization = MelvizaHttp.PoolAuth();
                    using (var multipart = new System.Net.Http.MultipartFormDataContent())
                    {
                        // The whole log is read into memory at once; a missing or locked file
                        // throws into the outer catch, which clears postLogData.
                        var fileContent = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(logLocation));
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        // Added without validation so the form part carries both the field name
                        // "Data" and the original file name, still ending in ".log".
                        fileContent.Headers.TryAddWithoutValidation(
                            "Content-Disposition",
                            "form-data; name=\"Data\"; filename=\"" + System.IO.Path.GetFileName(logLocation) + "\"");

                        multipart.Add(fileContent);
                        request.Content = multipart;

                        System.Net.Http.HttpResponseMessage response;
                        try
                        {
                            // The synchronous Send blocks this thread until the reply arrives. A
                            // failed connection returns false without clearing postLogData, so the
                            // same file is tried again on the next five-second pass.
                            response = MelvizaHttp.Client.Send(request);
                        }
                        catch (System.Net.Http.HttpRequestException exception)
                        {
                            // Failing to connect is an expected boot-time/no-internet state, not an
                            // irregular condition.
                            log.Info("Log Post failed to connect : " + exception.Message);
                            return false;
                        }

                        string responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        log.Info("Log file location: " + logLocation);
                        log.Info("Log Post address: " + postAddress);
                        log.Info("Log Post response Content : " + responseContent);
                        log.Info("Log Post response StatusCode : " + response.StatusCode);
                        log.Info("Log Post response StatusDescription : " + response.ReasonPhrase);

                        // Only 200, 400 and 401 are handled. Any other status, such as 500,
                        // neither succeeds nor clears postLogData, so the file is retried; 400 and
                        // 401 stop uploads and leave the file staged.
                        switch (response.StatusCode)
                        {
                            case System.Net.HttpStatusCode.OK:
                                postSuccessful = true;
                                log.Info("LOG POST SUCCESS");
                                break;

                            case System.Net.HttpStatusCode.BadRequest:
                                postLogData = false;
                                log.Info("LOG POST FAILED - FORMAT ERROR");
                                break;

                            case System.Net.HttpStatusCode.Unauthorized:
                                postLogData = false;
                                log.Info("ACCESS TOKEN ERROR");
                                break;
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                postLogData = false;
                log.Info(exception.ToString());
            }
            return postSuccessful;
        }

        /// <summary>
        /// Writes database tables into the log through DatabaseQueries: blocked bands first, then
        /// CopySessionDataTableToLogFile(true) in "MK3" legacy mode only, and always
        /// CopySessionDataTableToLogFile(false) last.
        /// </summary>
        public static void CopyDatabaseTableToLogFile()
        {
            log.Info("Starting to copy the database tables to the log file");
            DatabaseQueries.CopyBlockedBandsTableToLogFile();
            if (windowsClubProject.Properties.Settings.Default.dockLegacyMode == "MK3")
            {
                DatabaseQueries.CopySessionDataTableToLogFile(true);
            }
            DatabaseQueries.CopySessionDataTableToLogFile(false);
        }
    }
}
