/*
 * Carries out remote command strings from the admin portal. ProcessCommand tests the text against
 * an ordered chain of exact matches and prefixes and hands it to one handler. Handlers write
 * Properties.Settings and refresh the pool settings JSON, call DatabaseQueries, or raise static
 * flags on ComPort, MainForm or LogfileUploader that those classes act on later. Arguments travel
 * inside the command text and are cut out with fixed-offset Substring calls, so each offset must
 * equal its prefix length. Most handlers catch and log their own errors, and the settings are
 * saved once more after every command.
 */
using System;
using System.Linq;
using log4net;
using log4net.Config;
using System.Reflection;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Data.SQLite;
using windowsClubProject.Properties;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using windowsClubProject;

namespace windowsClubProject
{
    /// <summary>
    /// Has no instance state; every member is static, sharing only the logger and the upload path.
    /// </summary>
    class Commands
    {
        /// <summary>
        /// Used only by the testupload command, which writes a bundled resource file here so that
        /// it gets posted.
        /// </summary>
        private static string uploadPath = AppPaths.Root + @"/Upload";
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///    24.8.1             Event handler for command processing
        /// </summary>
        /// <param name="e"></param>
        public static void ProcessCommand(string str, string adminName)
        {
            // The order of the chain below matters. 'deletesession' must be tested before
            // 'delete', and the attached-HID 'post' branch before the plain one, or the shorter
            // prefix would take the command. Block and unblock are acted on only while
            // useWristbandAPI is false; otherwise such a command falls through to 'Unknown
            // command'. Exact commands like 'docknumber2' give their digit through Substring(10),
            // here '2'. updateConfigCommandReceivedAsync is started without await, so this method
            // returns and saves settings before the config fetch finishes.
            log.Info("Received command in Commands ready for use : " + str);

            // restarts the app from the health message
            if (str == "reboot") Application.Restart();

            //command to add band is made up of blockAABBCCDDEEFF - 17 characters total
            else if (str.StartsWith("block") & (Properties.Settings.Default.useWristbandAPI == false)) BlockBand(str);

            //command to remove band is made of unblockAABBCCDDEEFF - 19 characters total
            else if (str.StartsWith("unblock") & (Properties.Settings.Default.useWristbandAPI == false)) UnblockBand(str);

            //command to post a log file to the api is made up of "logXX"
            else if (str.StartsWith("log")) LogPostRequest(str, adminName);

            //command to clear the sessiondata table
            else if (str == "clearsessiondata") DatabaseQueries.ClearSessionDataTable();

            //command to clear the blockbands table
            else if (str == "clearblockedbands") DatabaseQueries.ClearBlockedBandsTable();

            //command to delete one sessiondata row by sessionid
            else if (str.StartsWith("deletesession")) DatabaseQueries.DeleteSessionDataRowFromSessionID(str.Substring(13));

            //command to remove sessiondata row from database before posting - "delete" followed by row id
            else if (str.StartsWith("delete")) DatabaseQueries.DeleteSessionDataRow(str);

            //command to repost sessiondata entries unconditionally - usually used to post manually edited sessiondata entries after 
            else if ((str.StartsWith("post")) & (MainForm.HIDAttachedState)) DatabaseQueries.RePostDataForPeerAddressFile(str);

            //command to repost sessiondata entries via SQL post method
            else if (str.StartsWith("post")) DatabaseQueries.RePostDataForSessionID(str);

            //24.8.8 new command to set service state. 
            else if (str == "servicedisabled") setserviceExpiryOveride(true);
            else if (str == "serviceoff") setserviceExpiryOveride(false);
            else if (str == "updateconfig") updateConfigCommandReceivedAsync();

            else if (str == "clearfolders") DatabaseQueries.DeleteFolderContents();
            else if (str == "clearpostedfolder") DatabaseQueries.DeletePostedFolderContents();
            else if (str.StartsWith("moveuploadfile")) DatabaseQueries.moveUploadFile(str);
            else if (str == "updatewristbands") ApiWristband.wristbandAPIDataReady = false;
            else if (str == "installupdates") CommonFunctions.checkForUpdatesNow();
            else if (str == "updatechannelpilot") windowsClubProject.Platform.WindowsUpdateState.SetChannel("pilot");
            else if (str == "updatechannelstable") windowsClubProject.Platform.WindowsUpdateState.SetChannel("stable");
            else if (str.StartsWith("downloadchannel")) ChangeDownloadChannel(str);

            else if (str == "dockreset") DockResetCommand();

            else if (str.StartsWith("updateexpiry")) updateExpiryDate(str);
            else if (str.StartsWith("setmk4bandid")) MK4BandIDCommand(str.Substring(12));
            else if (str.StartsWith("clearsettings")) ClearSettings();
            else if (str.StartsWith("maxswipe")) setMaxSwipeCharacters(str);
            else if (str.StartsWith("minswipe")) setMinSwipeCharacters(str);

            else if (str == "docknumber1" || str == "docknumber2" || str == "docknumber3") setDockNumber(str.Substring(10));
            else if (str == "enablefilter") setDockNumberFilter(true);
            else if (str == "disablefilter") setDockNumberFilter(false);
            else if (str.StartsWith("enablesleep") || str.StartsWith("disablesleep")) log.Info("Command " + str + " ignored: the MK3 dock sleep was removed in 2.0.24");
            else if (str.StartsWith("enabledebug")) setDebugMode(true);
            else if (str.StartsWith("disabledebug")) setDebugMode(false);
            else if (str == "enablekiosk") setKioskMode(true);
            else if (str == "disablekiosk") setKioskMode(false);
            // daily log upload on and off
            else if (str == "enabledailylogs") windowsClubProject.Platform.DailyLogUpload.Set(true);
            else if (str == "disabledailylogs") windowsClubProject.Platform.DailyLogUpload.Set(false);
            // the manager's control of the TeamViewer patch check
            else if (str == "managedpcon") windowsClubProject.Platform.PatchCheck.SetManaged(true, adminName);
            else if (str == "managedpcoff") windowsClubProject.Platform.PatchCheck.SetManaged(false, adminName);
            else if (str == "patchcheck") windowsClubProject.Platform.PatchCheck.RunNow();
            else if (str.StartsWith("teamviewermin")) windowsClubProject.Platform.PatchCheck.SetTeamViewerMin(str.Substring(13));
            else if (str == "enabletrace") setTraceLogging(true);
            else if (str == "disabletrace") setTraceLogging(false);
            else if (str.StartsWith("enableslack")) setDebugSlack(true);
            else if (str.StartsWith("disableslack")) setDebugSlack(false);
            else if (str.StartsWith("database2log")) LogfileUploader.CopyDatabaseTableToLogFile(); // copies the database tables to the log file
            else if (str.StartsWith("mk3serial")) ComPort.requestedDockSerial = str.Substring(9);                     // commands to set the serial number of the connected dock post pairing
            else if (str.StartsWith("killduplicateprocess")) SystemState.AnotherInstanceExists("COMMAND ", true);
            else if (str.StartsWith("cardregex")) setCardRegex(str.Substring(9));
            else if (str.StartsWith("newreaderport")) newReaderPort(str.Substring(13));                                // sets the comport that the reader is on and restarts
            else if (str.StartsWith("getportinfo")) { SystemState.GetPortInfo(); LogPostRequest("log", "portInfo"); } // get the port info and post to the log
            else if (str.StartsWith("testupload")) CommonFunctions.SaveResourceToFile(Resources.AA_BB_CC_DD_EE_FF_2, Path.Combine(uploadPath, "AA-BB-CC-DD-EE-FF_2.bin")); // save the resource file to the upload folder to be posted
            else log.Info("Unknown command");

            // Runs after every branch, unknown commands included; a handler that throws without
            // catching, such as MK4BandIDCommand on bad input, skips this save.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        ///    24.8.9             run update config task. needs initiating with async
        /// </summary>
        /// <param name="e"></param>
        private static async System.Threading.Tasks.Task updateConfigCommandReceivedAsync()
        {
            try
            {
                // Any status other than 200 leaves the GUI as it is and writes no log line;
                // exceptions are caught here because the caller never awaits this task.
                int response = await ApiConfig.ApiConfigAsync();
                if (response == 200) MainForm.RequestUpdateGui();
            }
            catch (Exception e) { log.Info("Error updating the apiconfig from health message command " + e); }

        }

        /// <summary>
        /// adds a wristband to the blockbands table and posts results to the admin portal
        /// </summary>
        /// <param name="e"></param>
        public static void BlockBand(string band)
        {

            try
            {
                // Two lengths are handled: 'block' plus 10 characters of band makes 15 characters,
                // and the same with a trailing 'T' makes 16.
                int bandLength = band.Length;
                bool timeRestrict = false;

                if (bandLength == 16) //if the command was sent with the T at the very end then we need to mark this band as having a time restriction
                {
                    // Only a final 'T' at index 15 sets the restriction, so 'block0123456789T'
                    // gives timeRestrict true and band '0123456789'.
                    if (band.Substring(15) == "T")
                        timeRestrict = true;
                }

                // Takes exactly the 10 characters after 'block'; a command shorter than 15
                // characters throws here, and the error is only logged.
                band = band.Substring(5, 10); //we just want the last 10 characters of the command - strip out the block command

                // A band already in the table is not inserted again, so repeating the command only
                // adds a log line.
                if (!DatabaseQueries.CheckBBForDuplicate(band))
                {
                    DatabaseQueries.BlockBand(band, timeRestrict);
                    DatabaseQueries.UpdateBBTable(); //update the care entry made
                }
                else { log.Info("Band is already blocked " + band); }

            }
            catch (Exception e) { log.Info("Error blocking band from health message command " + e); }

        }

        /// <summary>
        /// remove a wristband from blockbands table and posts results to the admin portal
        /// can also take Wg433 cards now.
        /// </summary>
        /// <param name="e"></param>
        public static void UnblockBand(string band)
        {
            try
            {
                // Everything after 'unblock' is kept whatever its length, so card numbers longer
                // or shorter than a 10-character band work as well.
                band = band.Substring(7); //strip out the unblock part of the string - leaving us with the band number

                // Only a band that is present is deleted, and only then is the table refreshed; an
                // absent one is logged and nothing else changes.
                if (DatabaseQueries.CheckBBForDuplicate(band))
                {
                    DatabaseQueries.DeleteBBRow(band);
                    DatabaseQueries.UpdateBBTable(); //update the care entry made
                }
                else { log.Info("Band to delete was not in table " + band); }

            }
            catch (Exception e) { log.Info("Error deleting blocked band from database via health message" + e); }

        }

        //command to update the download comms channel used by the dock
        public static void ChangeDownloadChannel(string channel)
        {
            try
            {
                // 'downloadchannel30' leaves '30'.
                channel = channel.Substring(15); //strip out the downloadchannel command leaving the comms channel as a string

                //only change channel if it differs from the comms channel - if the download channel is the same as the communication channel then the dock will never be able to exit received mode as it will always detect tx
                if ((channel == "10") || (channel == "20") || (channel == "30") || (channel == "40") || (channel == "50") || (channel == "60") || (channel == "70"))
                {
                    // Compared as text with the stored comms channel. An allowed value equal to it
                    // is refused with a log line, while any value outside 10 to 70 in steps of ten
                    // is dropped without a log.
                    if (channel != Properties.Settings.Default.dockLegacyCommsChannel.ToString())
                    {
                        log.Info("Download channel has been updated to " + channel);
                        Properties.Settings.Default.dockLegacyDownloadChannel = Convert.ToInt16(channel); //set the default download channel with the number provided
                        // ComPort is given the stored setting divided by ten, so a stored 30
                        // requests channel 3.
                        ComPort.requestedDownloadChannel = Convert.ToInt16(Properties.Settings.Default.dockLegacyDownloadChannel / 10); //set the channel for the requested download
                        Properties.Settings.Default.Save();
                    }
                    else log.Info("Download Channel Change Failed: Comms channel is the same as the download channel: " + channel);
                }


            }
            catch (Exception e) { log.Info("Error changing download channel band from health message command " + e); }
        }

        public static void updateExpiryDate(string newExpiryDate)
        {
            try
            {
                log.Info("New expiry date received: " + newExpiryDate);
                // Strips the 12-character 'updateexpiry'. The rest must be exactly yyyy-MM-dd, or
                // ParseExact throws, the error is logged and the old date stays.
                newExpiryDate = newExpiryDate.Substring(12); //strip out the command and return the new expiry date

                Properties.Settings.Default.serviceExpiryDate = DateTime.ParseExact(newExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                Properties.Settings.Default.Save();
                CommonFunctions.updatePoolSettingsJson(); //update the poolsettings.json file 
                log.Info("New expiry date has been updated to " + newExpiryDate);

            }
            catch (Exception e) { log.Info("Error changing expiry date from health message command " + e); }
        }

        //24.8.9 - add command to reset the docking station on instruction from the pool health page. Sets flags that send a reset command to the dock from where it is actioned. 
        public static void DockResetCommand()
        {
            try
            {
                log.Info("Reset Dock Command Received");
                // Each MK4 reset flag is raised only for a dock that is attached right now, while
                // the ComPort flag is always raised; the resets happen wherever those flags are
                // polled.
                if (MainForm.HIDAttachedState) MainForm.HIDDockReset = true; //set the flag to reset the mk4 dock
                if (MainForm.HIDAttachedStateSlave) MainForm.HIDDockResetSlave = true; //set the flag to reset the slave mk4 dock
                ComPort.dockReset = true; //tell the comport to reset
            }
            catch (Exception e) { log.Info("Error resetting docking station from command " + e); }
        }

        //24.8.9 new band command to work on the overwritebandid command set in the health message
        public static void MK4BandIDCommand(string input)
        {
            // The input, after 'setmk4bandid', is 17 characters of six hyphen-separated hex bytes
            // followed by two decimal digits of channel: 'AA-BB-CC-DD-EE-FF07' gives bytes 0xAA to
            // 0xFF and channel 7. There is no try/catch, so bad input throws back to
            // ProcessCommand.
            string hexInBytes = input.Substring(0, 17);
            string channel = input.Substring(17, 2);
            DockCommandsMK4.SetBandIDMK4(hexInBytes.Split('-').Select(item => Convert.ToByte(item, 16)).ToArray(), Convert.ToInt16(channel), 0);
        }

        /// <summary>
        /// commands to post a log file from a previous day. The command is made up of log + XX for the day - format of command is logxx where XX is the day - last 2 characters of log file
        /// </summary>
        /// <param name="e"></param>
        public static void LogPostRequest(string logfile, string adminName)
        {

            int stringLength = logfile.Length;

            // 'log' on its own copies the current live file. The later branches are chosen by
            // total length: 5 for a day, 6 for 'logdbs', 7 for a day and hour.
            if ((stringLength == 3) & (logfile == "log"))
            {
                LogfileUploader.adminRequestor = adminName; //set the admin requestor name so the slack message can be set correctly
                LogfileUploader.CopyCurrentLogFile(); //copy the current log file to the upload folder
                LogfileUploader.postLogData = true; //set the log post flag			
                log.Info("Requesting a post of the current log file");
            }
            else if (stringLength == 5)
            {
                // Characters 3 and 4 are the day, so 'log07' asks for every log file of day '07';
                // any 5-character command that starts with 'log' ends up here.
                string day = logfile.Substring(3, 2); //get the day XX from the command - last two characters of the command
                LogfileUploader.adminRequestor = adminName; //set the admin requestor name so the slack message can be set correctly           
                LogfileUploader.MoveMultipleLogFilesForSetDay(day);
                LogfileUploader.postLogData = true; //set the log post flag
                log.Info("Requesting a post of all the log files for day " + day + "from " + adminName);
            }
            //the current log file together with the database tables
            else if (stringLength == 6 & logfile == "logdbs")
            {
                // The database tables are written to the log before the live file is copied for
                // upload.
                LogfileUploader.CopyDatabaseTableToLogFile();
                LogfileUploader.adminRequestor = adminName;
                LogfileUploader.CopyCurrentLogFile(); // the live file
                LogfileUploader.postLogData = true;
                log.Info("Requesting a post of the current log file with the databases");
            }
            else if (stringLength == 7) //need to find specific time for the log
            {

                //extract time and day info from command - time is the last two characters of the command, day is the character
                string timeHour = logfile.Substring(5, 2);
                // 'log0714' gives day '07' and hour '14'.
                string day = logfile.Substring(3, 2);
                LogfileUploader.adminRequestor = adminName; //set the admin requestor name so the slack message can be set correctly       
                LogfileUploader.CopySpecificLogFile(day, timeHour);
                LogfileUploader.postLogData = true; //set the log post flag

                log.Info("Requesting a post of the log file for day " + day + " and time " + timeHour + "from " + adminName);
            }
            else log.Info("Invalid log file request");
        }

        //24.8.6 - method to clear some of the settings the dock doesn't need. 

        public static void ClearSettings()
        {
            // Matched by prefix, so any text after 'clearsettings' is ignored; only the pool ID
            // and the access token are blanked.
            Properties.Settings.Default.pool_ID = "";
            Properties.Settings.Default.access_Token = "";
            Properties.Settings.Default.Save();
        }

        //24.8.6 - methods to update the max and min characters for cards. 
        public static void setMaxSwipeCharacters(string str)
        {
            // Stored as the text after 'maxswipe' with no numeric check, so 'maxswipe40' stores
            // '40'; the pool settings JSON is rewritten after the save.
            Properties.Settings.Default.card_Max_Length = str.Substring(8);
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        public static void setMinSwipeCharacters(string str)
        {
            // Same shape as the maximum: 'minswipe12' stores '12'.
            Properties.Settings.Default.card_Min_Length = str.Substring(8);
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        public static void setCardRegex(string regexText)
        {
            // The pattern text is stored without being compiled or tested here.
            Properties.Settings.Default.cardRegex = regexText;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        public static void setDockNumber(string number)
        {
            // Receives '1', '2' or '3' from the exact docknumber commands; the GUI refresh and the
            // bay reset come after the save.
            Properties.Settings.Default.dockNumber = number;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
            log.Info("Master dock number set to " + number);
            MainForm.RequestUpdateGui();
            MainForm.ResetBays(10);
        }

        public static void setDockNumberFilter(bool state)
        {
            Properties.Settings.Default.activateFilter = state;
            // Turning the filter off also overwrites the dock number with '2'; turning it on
            // leaves the number as it was.
            if (!state) Properties.Settings.Default.dockNumber = "2"; //in cases where the dock is run without a proper dual config
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
            log.Info("Dock number filter " + (state ? "on" : "off") + ", master dock number " + Properties.Settings.Default.dockNumber);
            MainForm.RequestUpdateGui();
            MainForm.ResetBays(10);
        }

        /// <summary>
        /// switches trace logging on or off
        /// </summary>
        /// <param name="state"></param>
        public static void setTraceLogging(bool state)
        {
            // Only the trace level changes here and no setting is written, though the final Save
            // in ProcessCommand still runs.
            LogLevels.SetTrace(state);
        }

        /// <summary>the setting is saved, but kiosk mode is applied on Ubuntu only - Windows ignores it.</summary>
        public static void setKioskMode(bool state)
        {
            Properties.Settings.Default.kioskMode = state;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
            // OperatingSystem.IsWindows decides only the wording of the log line; the setting is
            // saved the same way on every platform.
            log.Info("Kiosk mode " + (state ? "on" : "off") + (OperatingSystem.IsWindows() ? " (saved, but Ubuntu only: not applied on Windows)" : ""));
            MainForm.RequestUpdateGui();
        }

        public static void setDebugMode(bool state)
        {
            // enabledebug and disabledebug arrive here by prefix, so any text after them is
            // ignored.
            Properties.Settings.Default.sendDebugSlackMessages = state;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        public static void setDebugSlack(bool state)
        {
            Properties.Settings.Default.sendSlackMessages = state;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        public static void setserviceExpiryOveride(bool state)
        {
            // 'servicedisabled' sets the override to true and 'serviceoff' sets it to false.
            Properties.Settings.Default.serviceExpiryOveride = state;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
        }

        /// <summary>
        /// 24.8.8 - new method to set the comport in settings and restart app
        /// </summary> 

        public static void newReaderPort(string port)
        {
            // The port text is stored unchecked, so 'newreaderportCOM5' stores 'COM5'.
            Properties.Settings.Default.comPortReader = port;
            Properties.Settings.Default.Save();
            CommonFunctions.updatePoolSettingsJson();
            // Restart comes last, after the save and the JSON rewrite, so the new port is written
            // before the application closes.
            Application.Restart();
        }


    }
}
