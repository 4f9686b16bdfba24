/*
 * Looks up a swiped card with the online service and turns the reply into the lane display
 * configuration for the docking station. UserLookupAsync resets the shared static fields to
 * defaults, fetches the user's JSON and hands it to ParseJson, which fills the name, display mode,
 * target pace and any training plan or challenge JSON. LaneDisplaySetup then encodes those static
 * fields in one of two ways. UpdateLaneDisplayConfig builds a 20-byte block for ComPort when the
 * dock type is 3, and StoreLaneDisplayConfig fills DockCommandsMK4.laneDisplayPacket when the HID
 * device is attached. Every step reads and writes the same static fields, so one lookup's values
 * persist until the next lookup resets them.
 */
using log4net;
using log4net.Repository.Hierarchy;
using log4net.Layout;
using log4net.Appender;
using log4net.Repository;
using log4net.Core;
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;


namespace windowsClubProject
{
   /// <summary>
   /// All state is static, so there is one current user per process and each lookup overwrites the
   /// previous one.
   /// </summary>
   public class UserLookup
    {
        /// <summary>
        /// Encoded into 8 ASCII bytes by both packet builders after 8 spaces are appended, so short
        /// names are space padded and longer ones are cut to 8 characters.
        /// </summary>
        public static string userName = "New user";
        /// <summary>
        /// Held in tenths of the pool length: LaneDisplaySetup sets it to currentLength × 10, so a
        /// setting of 25 gives 250.
        /// </summary>
        public static short poolLength = 250;
        public static short targetPace = 0;
        public static short pacePeriod = 4;
        public static short displaySetup = 0;

        /// <summary>
        /// Written to both packets as a 2-byte value followed by 1-byte values; nothing in this
        /// class assigns them after start-up, so they go out as 0 unless set elsewhere.
        /// </summary>
        public static short chalTotalDistance = 0;
        public static short chalTotal10m = 0;
        public static short chalDistance = 0;
        public static short chal10m = 0;

        /// <summary>
        /// Raw JSON text of the plan as received; ParseJson parses it once more into
        /// TrainingPlanData.trainingPlanJSON.
        /// </summary>
        public static string trainingPlan = "";
        public static bool trainingPlanDataAvailable = false;

        public static bool challengeDataAvailable = false;

        /// <summary>
        /// Fixed 30 slots; StoreLaneDisplayConfig fills one slot per plan set and resets the
        /// remaining slots to empty objects before the packet is generated.
        /// </summary>
        public static TrainingPlanDataSet[] trainingDataArray = new TrainingPlanDataSet[30];

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Runs one full lookup for a card swipe. The display is always configured at the end, even
        /// when the dock is not ready, the request fails or the status is not 200; in those cases
        /// it gets the defaults set at the start. An info label is then shown with the card ID and,
        /// when bandID &gt; 0, the band number.
        /// </summary>
        public static async Task UserLookupAsync(string swipeData, short bandID = 0)
        {
            string rawSwipeData = swipeData;
            string myResult = "";
            // Reset first so that a skipped or failed lookup cannot leave the previous swimmer's
            // name, mode, pace or challenge on the display.
            LaneDisplaySetupDefault("Unknown");
            trainingPlanDataAvailable = false;
            challengeDataAvailable = false;

            if (!CommonFunctions.CheckDockAndInternetStatusIsOK())
            {
                LogLevels.InfoEvery(log, "skipped user look up", TimeSpan.FromMinutes(10), "Skipped user look up: " + CommonFunctions.NotReadyReason());
            }
            else
            {
                try
                {
                    // The rawSwipeData copy keeps the bare card ID for ParseJson and the info
                    // label, while swipeData becomes the prefixed ID used in the URI.
                    swipeData = Properties.Settings.Default.pool_ID + "222S" + swipeData;
                    string uri = "";
                    // With HID attached, the dock is identified by the first 6 bytes of
                    // dockPeerAddress in BitConverter's hyphenated hex form, such as
                    // "0A-1B-2C-3D-4E-5F"; otherwise DockStatus.serial is used.
                    if (MainForm.HIDAttachedState)
                    {
                        uri = "https://api.melviza.example/v2/user/" + swipeData + "?lookup=cardId&return=userLaneDisplayConfigV2&dockSerial=" + BitConverter.ToString(DockStatus.dockPeerAddress,0,6);
                    }
                    else
                    {
                        uri = "https://api.melviza.example/v2/user/" + swipeData + "?lookup=cardId&return=userLaneDisplayConfigV2&dockSerial=" + DockStatus.serial.ToString();
                    }
                    // The card ID in the logged URI is swapped for LogSafe.Card's form, so the
                    // full ID is not written to the log.
                    log.Info("User Lookup url: " + uri.Replace("/user/" + swipeData + "?", "/user/" + LogSafe.Card(swipeData) + "?"));

                    using HttpRequestMessage request = new(HttpMethod.Get, uri);
                    // The 5000 ms token cancels the send if the service is slow; the resulting
                    // cancellation exception is caught by the general catch below, and the display
                    // falls back to defaults.
                    request.Headers.Authorization = MelvizaHttp.PoolAuth();
                    using CancellationTokenSource timeout = new(TimeSpan.FromMilliseconds(5000));
                    using HttpResponseMessage response = await MelvizaHttp.Client.SendAsync(request, timeout.Token);
                    log.Info("User Lookup Response Code: " + ((int)response.StatusCode).ToString());
                    myResult = (await response.Content.ReadAsStringAsync());
                    // Only a 200 reply is parsed; other statuses are logged, and myResult keeps
                    // the body text, which the "New User" checks below still compare against.
                    if ((response.StatusCode == HttpStatusCode.OK) && myResult != null)
                    {
                        log.Info("User Lookup Response: " + LogSafe.LookupReply(myResult));
                        ParseJson(myResult, rawSwipeData);
                    }
                    if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        log.Info("SERVER IS DOWN/NOT AVAILABLE");
                    }
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.Info("SOMETHING IS WRONG WITH THE REQUEST");
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        log.Info("ACCESS TOKEN ERROR");
                    }
                }
                catch (WebException ex)
                {
                    log.Info("A WebException has been caught when trying to look up user details");
                    log.Info(ex.ToString());
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        log.Info("The server returned protocol error when trying to look up user details");
                        HttpWebResponse response = (HttpWebResponse)ex.Response;
                        log.Info(((int)response.StatusCode).ToString() + " - " + response.StatusCode.ToString());
                    }
                }
                catch (Exception ex)
                {
                    log.Info(ex.ToString());
                }
            }

            // Runs on every path, including skipped and failed lookups.
            LaneDisplaySetup();
            // Trailing dots and spaces are trimmed from the resource text before the band number
            // is added, so a text ending "band." with bandID 7 becomes "...band: 7".
            string messageText = ResxFiles.GlobalStrings.TakeActiveBandText.TrimEnd('.',' ') + (bandID > 0 ? ": " + bandID.ToString() : "");

            // The three branches compare the whole body with "New User"; only a new user with
            // newUserReminder enabled gets the extra makeANoteNumber line.
            if (myResult != "New User")
            {
                MainForm.RequestUpdateInfoLabel(messageText + System.Environment.NewLine + " ID: " + rawSwipeData, 30000);
            }

            if (myResult == "New User" & Properties.Settings.Default.newUserReminder)
            {
                MainForm.RequestUpdateInfoLabel(messageText + System.Environment.NewLine + " ID: " + rawSwipeData + System.Environment.NewLine + ResxFiles.GlobalStrings.makeANoteNumber, 30000);
            }

            if (myResult == "New User" & !Properties.Settings.Default.newUserReminder)
            {
                MainForm.RequestUpdateInfoLabel(messageText + System.Environment.NewLine + " ID: " + rawSwipeData, 30000);
            }
        }

        /// <summary>
        /// Resets only the name, mode and pace; poolLength, challenge fields and the plan/challenge
        /// flags are left as they are.
        /// </summary>
        static void LaneDisplaySetupDefault(string displayName)
        {
            userName = displayName;
            displaySetup = 0;
            targetPace = 0;
        }

        /// <summary>
        /// Both outputs can be produced for the same lookup, dock type 3 through the serial block
        /// and HID through the MK4 packet, and each reads the same static fields.
        /// </summary>
        static void LaneDisplaySetup()
        {
            // Example: currentLength 33.3 gives 333; the cast truncates any further fraction.
            poolLength = (short)(Properties.Settings.Default.currentLength * 10);
            if (ComPort.dockType == 3)
            {
                UpdateLaneDisplayConfig();
            }
            if (MainForm.HIDAttachedState)
            {
                StoreLaneDisplayConfig();
            }
        }

        /// <summary>
        /// The static trainingPlanJSON and displayName are shared by all instances. The byte arrays
        /// are replaced in StoreLaneDisplayConfig by the encoded strings, so their lengths come
        /// from those strings, not from these initial sizes.
        /// </summary>
        public class TrainingPlanData
        {
            public static JObject trainingPlanJSON;
            public short pool_length_override;
            public byte[] training_plan_name = new byte[20];
            public byte[] planDifficultyLabel = new byte[20];
            public static string displayName = "New user";
            public byte[] currentDay = new byte[20];
            public byte[] totalDayDistance = new byte[20];
        }

        /// <summary>
        /// One plan set as it goes into the packet; name, pace and style are padded to 10
        /// characters and the two description lines to 20 before encoding.
        /// </summary>
        public class TrainingPlanDataSet
        {
            public byte[] set_name = new byte[10];
            public byte[] set_desc_line1 = new byte[20];
            public byte[] set_desc_line2 = new byte[20];
            public short set_distance;
            public short set_rest_interval;
            public int set_rest_time;
            public byte[] pace_name = new byte[10];
            public short target_pace;
            public byte[] style = new byte[10];
        }

        /// <summary>
        /// challengeJSON is static and set by ParseJson; the instance fields are filled in
        /// StoreLaneDisplayConfig from that JSON.
        /// </summary>
        public class ChallengeData
        {
            public static JObject challengeJSON;
            public short pool_length_override;
            public byte[] challenge_name = new byte[30];
            public int challenge_total;
            public int challenge_completed;
        }

        public static TrainingPlanData trainingData;
        public static ChallengeData challengeData;

        /// <summary>
        /// Fills the static lookup fields from the service reply. Keys that are missing leave the
        /// defaults set at the top. A parse or cast error is logged and stops parsing, leaving any
        /// fields already assigned in place.
        /// </summary>
        public static void ParseJson(string jsonMessage, string swipeData)
        {
            // Repeats the reset because ParseJson is public and may be called without
            // UserLookupAsync.
            LaneDisplaySetupDefault("Unknown");
            trainingPlanDataAvailable = false;
            challengeDataAvailable = false;
            try
            {
                // A body of exactly "New User" is not JSON; the user gets the display name "New
                // User" and default settings.
                if (jsonMessage != "New User")
                {
                    JObject jObject = JObject.Parse(jsonMessage);
                    if (jObject.ContainsKey("wristbandWarning")) { _ = (JArray)jObject["wristbandWarnings"]; };

                    if (jObject.ContainsKey("userTotalAveTime")) { _ = (double)jObject["userTotalAveTime"]; };
                    if (jObject.ContainsKey("userTotalSwims")) { _ = (int)jObject["userTotalSwims"]; };

                    // May be overwritten by laneDisplayConfig.displayName further down, which
                    // takes priority.
                    if (jObject.ContainsKey("userName")) { userName = (string)jObject["userName"]; };

                    if (jObject.ContainsKey("laneDisplayConfig"))
                    {
                        JObject laneDisplayInfo = (JObject)jObject["laneDisplayConfig"];

                        if (laneDisplayInfo.ContainsKey("firstInput")) { targetPace = (short)laneDisplayInfo["firstInput"]; };
                        if (laneDisplayInfo.ContainsKey("displayMode")) { 
                            displaySetup = (short)laneDisplayInfo["displayMode"];
                            // Mode 7 or 8 from the service is sent as 5, and 5 or 6 is sent as 6;
                            // any other value passes through unchanged. For example, 8 becomes 5.
                            if ((displaySetup == 7) | (displaySetup == 8))
                            {
                                displaySetup = 5;
                            }
                            else if ((displaySetup == 5) | (displaySetup == 6))
                            {
                                displaySetup = 6;
                            }
                        };
                        if (laneDisplayInfo.ContainsKey("displayName")) { TrainingPlanData.displayName = (string)laneDisplayInfo["displayName"]; userName = (string)laneDisplayInfo["displayName"]; };
                        if (laneDisplayInfo.ContainsKey("trainingPlan"))
                        {
                            // The plan arrives as a JSON string inside the reply and is parsed a
                            // second time here; a malformed plan string throws into the catch and
                            // leaves trainingPlanDataAvailable false.
                            trainingPlan = (string)laneDisplayInfo["trainingPlan"];
                            TrainingPlanData.trainingPlanJSON = JObject.Parse(trainingPlan);
                            trainingPlanDataAvailable = true;
                            log.Info("Training Plan info available for user");
                        }
                        else
                        {
                            trainingPlanDataAvailable = false;
                            log.Info("No Training Plan info available for user");
                        };

                        if (laneDisplayInfo.ContainsKey("challenge"))
                        {
                            log.Info("Challenge info available for user");
                            var tempCD = laneDisplayInfo["challenge"];
                            log.Debug(tempCD.ToString());
                            // Copied into a standalone JObject so that StoreLaneDisplayConfig can
                            // read chalName, chalCompleted and chalTotal later from the static
                            // field.
                            ChallengeData.challengeJSON = JObject.FromObject(tempCD!);
                            challengeDataAvailable = true;
                        }
                        else
                        {
                            challengeDataAvailable = false;
                            log.Info("No Challenge info available for user");
                        };

                        if (laneDisplayInfo == null)
                        {
                            log.Info("No lane display info setup for user");
                            userName = "Unknown ";
                            displaySetup = 0;
                            targetPace = 0;
                        }
                    }
                }
                else
                {
                    LaneDisplaySetupDefault("New User");
                }
            }
            catch (Exception ex)
            {
                log.Info("JSON Exception: " + ex);
            }
        }

        /// <summary>
        /// Builds the MK4 lane display packet from the static fields: a fixed header of 25 bytes,
        /// then either challenge or training plan data from offset 25. Challenge data wins when
        /// both are available. Any exception, such as a missing JSON key or an unparsable number,
        /// is logged and leaves the packet partly filled.
        /// </summary>
        public static void StoreLaneDisplayConfig()
        {
            try
            {
                // Every byte in the first 720 starts at 255, so any position not written below
                // keeps that value.
                for (int i = 0; i < 720; i++)
                {
                    DockCommandsMK4.laneDisplayPacket[i] = 255;
                }
                // Padding keeps the 8-byte copy below from reading past the end of a short name;
                // for example, "Al" is sent as "Al" followed by six spaces.
                userName = userName + "        ";
                byte[] bytes = Encoding.ASCII.GetBytes(userName);
                byte[] pooldata = BitConverter.GetBytes(poolLength);

                // Multi-byte values are written in BitConverter order, which is low byte first on
                // little-endian hardware: poolLength 250 (0x00FA) gives bytes FA then 00.
                DockCommandsMK4.laneDisplayPacket[0] = pooldata[0];
                DockCommandsMK4.laneDisplayPacket[1] = pooldata[1];
                // Only the low byte of displaySetup is sent.
                byte[] smode = BitConverter.GetBytes(displaySetup);
                DockCommandsMK4.laneDisplayPacket[2] = smode[0];
                DockCommandsMK4.laneDisplayPacket[3] = 3;
                DockCommandsMK4.laneDisplayPacket[4] = 2;
                DockCommandsMK4.laneDisplayPacket[5] = 1;
                // Copies exactly 8 name bytes into positions 6 to 13; characters outside ASCII are
                // encoded as '?'.
                Array.Copy(bytes, 0, DockCommandsMK4.laneDisplayPacket, 6, 8);
                DockCommandsMK4.laneDisplayPacket[14] = 0;
                DockCommandsMK4.laneDisplayPacket[15] = 1; /* subminimode - not using at the moment so set to 1 */

                // Header positions 16 to 24 hold the challenge totals, target pace and pace
                // period, each as 2 bytes or just the low byte.
                DockCommandsMK4.laneDisplayPacket[16] = BitConverter.GetBytes(chalTotalDistance)[0];
                DockCommandsMK4.laneDisplayPacket[17] = BitConverter.GetBytes(chalTotalDistance)[1];
                DockCommandsMK4.laneDisplayPacket[18] = BitConverter.GetBytes(chalTotal10m)[0];

                DockCommandsMK4.laneDisplayPacket[19] = BitConverter.GetBytes(chalDistance)[0];
                DockCommandsMK4.laneDisplayPacket[20] = BitConverter.GetBytes(chalDistance)[1];
                DockCommandsMK4.laneDisplayPacket[21] = BitConverter.GetBytes(chal10m)[0];

                DockCommandsMK4.laneDisplayPacket[22] = BitConverter.GetBytes(targetPace)[0];
                DockCommandsMK4.laneDisplayPacket[23] = BitConverter.GetBytes(targetPace)[1];
                DockCommandsMK4.laneDisplayPacket[24] = BitConverter.GetBytes(pacePeriod)[0];

                //Challenge data
                if (challengeDataAvailable)
                {
                    // The name is cropped and then padded to exactly 30 characters, so
                    // challenge_name is always 30 bytes.
                    string tempCDname = "";

                    log.Info("Additional challenge data info received so parse");
                    tempCDname = (string)ChallengeData.challengeJSON["chalName"];
                    tempCDname = CropString(tempCDname, 30);
                    tempCDname = tempCDname.PadRight(30);

                    challengeData = new()
                    {
                        challenge_name = System.Text.Encoding.ASCII.GetBytes(tempCDname),
                        challenge_completed = System.Convert.ToInt32((double)ChallengeData.challengeJSON["chalCompleted"]),
                        challenge_total = System.Convert.ToInt32((double)ChallengeData.challengeJSON["chalTotal"])
                    };
                    // 2332 bytes from the generated challenge buffer are copied into the packet
                    // starting at offset 25, after the fixed header.
                    int cdBufferSize = 2332;
                    Array.Copy(CommonFunctions.generateChallengeDataPacket(challengeData, cdBufferSize), 0, DockCommandsMK4.laneDisplayPacket, 25, cdBufferSize);
                }
                else if (trainingPlanDataAvailable)
                {
                    // The title is cropped and padded to 20 characters. A missing planTitle makes
                    // CropString return null, and PadRight then throws into the outer catch.
                    string tempName;

                    log.Info("Training plan info received so parse");
                    tempName = (string)TrainingPlanData.trainingPlanJSON["planTitle"];
                    tempName = CropString(tempName, 20);
                    tempName = tempName.PadRight(20);

                    // pool_length_override uses the same tenths scale as poolLength; for example,
                    // a poolLength of 25 in the plan gives 250.
                    trainingData = new()
                    {
                        planDifficultyLabel = System.Text.Encoding.ASCII.GetBytes((string)TrainingPlanData.trainingPlanJSON["planDifficultyLabel"]),
                        currentDay = System.Text.Encoding.ASCII.GetBytes((string)TrainingPlanData.trainingPlanJSON["currentDay"]),
                        training_plan_name = System.Text.Encoding.ASCII.GetBytes(tempName),
                        totalDayDistance = System.Text.Encoding.ASCII.GetBytes((string)TrainingPlanData.trainingPlanJSON["totalDayDistance"]),
                        pool_length_override = System.Convert.ToInt16((double)TrainingPlanData.trainingPlanJSON["poolLength"] * 10)
                    };

                    log.Info("The planDifficulty saved in the trainingplanJSON is set to : " + TrainingPlanData.trainingPlanJSON["planDifficultyLabel"]);
                    log.Info("The currentDay saved in the trainingplanJSON is set to : " + TrainingPlanData.trainingPlanJSON["currentDay"]);
                    log.Info("The planTitle saved in the trainingplanJSON is set to : " + tempName);
                    log.Info("The totalDayDistance  saved in the trainingplanJSON is set to : " + TrainingPlanData.trainingPlanJSON["totalDayDistance"]);
                    log.Info("The poolLength saved in the trainingplanJSON is set to : " + TrainingPlanData.trainingPlanJSON["poolLength"]);
                    log.Info("The displayName is set (" + (TrainingPlanData.displayName ?? "").Length + " characters)");

                    string tempData = "\n";
                    tempData += "Plan Name     = |" + tempName + "|\n";
                    tempData += "Pool Length   = " + ((double)TrainingPlanData.trainingPlanJSON["poolLength"] * 10) + "\n";
                    tempData += "\n";

                    // The sets token is turned back into text and reparsed as a JArray; each
                    // element must be an object, or the foreach cast throws.
                    JArray setsArray = JArray.Parse(TrainingPlanData.trainingPlanJSON["sets"].ToString());
                    log.Info("The data saved in setsArray = " + setsArray);

                    int setCountCounter = 0;

                    // Only the first 30 sets are stored. Further sets are logged and skipped,
                    // while the counter keeps counting past 30.
                    foreach (JObject aSet in setsArray)
                    {
                        if (setCountCounter < 30)
                        {
                            string tempSetName = "";
                            // Missing section, pace or strokeType keys give blank 10-character
                            // fields.
                            if (aSet.ContainsKey("section")) { tempSetName = aSet.GetValue("section").ToString(); tempSetName = CropString(tempSetName, 10); };
                            tempSetName = tempSetName.PadRight(10);
                            string tempPaceName = "";
                            if (aSet.ContainsKey("pace")) { tempPaceName = aSet.GetValue("pace").ToString(); tempPaceName = CropString(tempPaceName, 10); };
                            tempPaceName = tempPaceName.PadRight(10);
                            string tempSetStyle = "";
                            if (aSet.ContainsKey("strokeType")) { tempSetStyle = aSet.GetValue("strokeType").ToString(); tempSetStyle = CropString(tempSetStyle, 10); };
                            tempSetStyle = tempSetStyle.PadRight(10);
                            string tempLine1 = "";
                            string tempLine2 = "";
                            if (aSet.ContainsKey("drillComment"))
                            {
                                string desc = aSet.GetValue("drillComment").ToString();
                                int startIndex = 0;
                                int length = 20;
                                desc = desc.PadRight(2 * 20);
                                tempLine1 = desc.Substring(startIndex, length);
                                startIndex = 20;
                                length = 20;
                                tempLine2 = desc.Substring(startIndex, length);
                            }
                            tempLine1 = tempLine1.PadRight(20);
                            tempLine2 = tempLine2.PadRight(20);

                            int tempTargetPace = 0;
                            // The pace is read as a double and rounded to a short by Convert,
                            // which rounds halves to even, so 92.5 becomes 92.
                            if (aSet.ContainsKey("targetPace")) { tempTargetPace = Convert.ToInt16(Convert.ToDouble(aSet.GetValue("targetPace").ToString())); };
                            string tempRestInterval = "0";
                            // A value of -1 for rest interval or rest time is sent as 0.
                            if (aSet.ContainsKey("restItvlMeters")) { tempRestInterval = aSet.GetValue("restItvlMeters").ToString(); if (tempRestInterval == "-1") { tempRestInterval = "0"; } };
                            string tempRestTime = "0";
                            if (aSet.ContainsKey("restTimeSecs")) { tempRestTime = aSet.GetValue("restTimeSecs").ToString(); if (tempRestTime == "-1") { tempRestTime = "0"; } };
                            string tempDistance = "0";
                            if (aSet.ContainsKey("distanceInMeters")) { tempDistance = aSet.GetValue("distanceInMeters").ToString(); };

                            tempData += "Set Name      = |" + tempSetName + "|\n";
                            tempData += "Set Style     = |" + tempSetStyle + "|\n";
                            tempData += "Pace Name     = |" + tempPaceName + "|\n";
                            tempData += "Description 1 = |" + tempLine1 + "|\n";
                            tempData += "Description 2 = |" + tempLine2 + "|\n";
                            tempData += "Distance      = " + tempDistance + "\n";
                            tempData += "Target Pace   = " + tempTargetPace + "\n";
                            tempData += "Rest Time     = " + tempRestTime + "\n";
                            tempData += "Rest Interval = " + tempRestInterval + "\n";
                            tempData += "\n";

                            // Int16.Parse needs whole-number text that fits a short; a value such
                            // as "12.5" throws and abandons the rest of the packet.
                            trainingDataArray[setCountCounter] = new()
                            {
                                set_name = System.Text.Encoding.ASCII.GetBytes(tempSetName),
                                set_desc_line1 = System.Text.Encoding.ASCII.GetBytes(tempLine1),
                                set_desc_line2 = System.Text.Encoding.ASCII.GetBytes(tempLine2),
                                set_distance = Int16.Parse(tempDistance),
                                set_rest_interval = Int16.Parse(tempRestInterval),
                                set_rest_time = Int16.Parse(tempRestTime),
                                pace_name = System.Text.Encoding.ASCII.GetBytes(tempPaceName),
                                target_pace = Int16.Parse(tempTargetPace.ToString()),
                                style = System.Text.Encoding.ASCII.GetBytes(tempSetStyle)
                            };
                        }
                        else
                        {
                            log.Info("WARNING - Too many training plan sets");
                        }
                        setCountCounter += 1;
                    }
                    log.Info(tempData);

                    // Resets the slots after the last stored set so that sets from a previous,
                    // longer plan are not sent again.
                    while (setCountCounter < 30)
                    {
                        trainingDataArray[setCountCounter] = new();
                        setCountCounter += 1;
                    }
                    int trainingDataSize = 2332;
                    Array.Copy(CommonFunctions.generateTrainingDataPacket(trainingData, trainingDataArray, trainingDataSize), 0, DockCommandsMK4.laneDisplayPacket, 25, trainingDataSize);
                }
                else
                {
                    log.Info("No training plan info received");
                }
            }
            catch (Exception ex)
            {
                log.Info("Lane display setup exception: " + ex);
            }
        }

        /// <summary>
        /// Builds the 20-byte user block for the serial dock. It holds 8 name bytes, then pool
        /// length, pace, pace period, mode and challenge values. It copies the block into
        /// ComPort.laneDisplayInfo from index 1 and then raises sendUserData.
        /// </summary>
        public static void UpdateLaneDisplayConfig()
        {
            byte[] userData = new byte[20];

            // Same padding as in StoreLaneDisplayConfig, so the 8-byte BlockCopy always has enough
            // source bytes.
            userName = userName + "        ";
            byte[] tempUserName = Encoding.ASCII.GetBytes(userName);
            Buffer.BlockCopy(tempUserName, 0, userData, 0, 8);

            // Unlike the MK4 packet, 2-byte values here go high byte first on little-endian
            // hardware: poolLength 250 becomes 00 then FA.
            byte[] tempData = BitConverter.GetBytes(poolLength);
            userData[8] = tempData[1];
            userData[9] = tempData[0];

            tempData = BitConverter.GetBytes(targetPace);
            userData[10] = tempData[1];
            userData[11] = tempData[0];

            tempData = BitConverter.GetBytes(pacePeriod);
            userData[12] = tempData[0];

            tempData = BitConverter.GetBytes(displaySetup);
            userData[13] = tempData[0];

            tempData = BitConverter.GetBytes(chalTotalDistance);
            userData[14] = tempData[1];
            userData[15] = tempData[0];

            tempData = BitConverter.GetBytes(chalTotal10m);
            userData[16] = tempData[0];

            tempData = BitConverter.GetBytes(chalDistance);
            userData[17] = tempData[1];
            userData[18] = tempData[0];

            tempData = BitConverter.GetBytes(chal10m);
            userData[19] = tempData[0];

            // Logs from index 8 on, so the 8 name bytes are left out.
            log.Info("User data check (name not logged) : " + BitConverter.ToString(userData, 8));

            // The block is copied in before sendUserData is set, so the flag is raised only after
            // all 20 bytes are in place.
            Buffer.BlockCopy(userData, 0, ComPort.laneDisplayInfo, 1, 20);

            ComPort.sendUserData = true;
        }

        /// <summary>
        /// Returns at most maxLength characters; null input returns null, and shorter strings come
        /// back unchanged, without padding.
        /// </summary>
        public static string CropString(string value, int maxLength)
        {
            if (value == null) { return null; }
            return value.Substring(0, Math.Min(value.Length, maxLength));
        }
    }
}
