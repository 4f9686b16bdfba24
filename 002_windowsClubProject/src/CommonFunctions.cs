/*
 * Shared helpers that the dock, download, upload, web API and GUI code call. Band files: a
 * download is a .bin file that pages are appended to and a 2-byte meta file [P1, P2] that says
 * where it resumes. Band values: the MK3 legacy band key, bits, the nRF52 ADC conversions of the
 * battery, power, dock voltage and current, pressure and temperature, the battery percentages and
 * the state, end-of-record and connection texts. State: the gate every network job checks (a dock
 * attached and the internet test passed), the dock id, the OS and runtime descriptions, and the
 * pool length with its unit. Settings files: the pool settings file <Root>/poolsettings.json is
 * rewritten after every settings change in the config API's key names, with the manual proxy
 * details, and at start ApiConfig.ParseJsonSecure reads the proxy details back from it. Actions:
 * the update check, the operator logo download and the lane display blocks of the MK4 activation
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using windowsClubProject.Platform;

namespace windowsClubProject
{
    public static class CommonFunctions
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CommonFunctions));

        // ---- band files ---------------------------------------------------------------------

        /// <summary>
        /// Appends one block of download data to the end of the .bin file, creating it if needed.
        /// Errors are thrown: the callers write the meta file only after this succeeded, so the
        /// meta file never points past data that is not in the .bin file.
        /// </summary>
        public static void AppendData(string path, byte[] data)
        {
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Replaces the whole file with data; used for the 2-byte meta file [P1, P2].
        /// </summary>
        public static void OverwriteData(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// The resume point of a download: always two bytes, [0] = P1 and [1] = P2. A missing
        /// meta file is a download that has not started, so it gives 0, 0; a short or unreadable
        /// file gives 0 for the bytes it lacks.
        /// </summary>
        public static byte[] ReadMetaData(string path)
        {
            byte[] meta = new byte[2];
            try
            {
                if (File.Exists(path))
                {
                    byte[] stored = File.ReadAllBytes(path);
                    Array.Copy(stored, meta, Math.Min(stored.Length, meta.Length));
                }
            }
            catch (Exception ex)
            {
                log.Info("Unable to read the meta file " + path + ": " + ex.Message);
            }
            return meta;
        }

        /// <summary>
        /// Copies a file, replacing the destination. The source is opened shared for writing, so
        /// the log file that log4net is still writing can be copied. Errors are thrown to the
        /// caller.
        /// </summary>
        public static void CopyFile(string source, string destination)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Moves a file, replacing the destination. When destination is an existing folder the
        /// file keeps its name inside it. A failure is logged, not thrown, so the dock loops that
        /// move finished downloads carry on; the file then stays where it was.
        /// </summary>
        public static void MoveFile(string source, string destination)
        {
            try
            {
                if (Directory.Exists(destination))
                {
                    destination = Path.Combine(destination, Path.GetFileName(source));
                }
                File.Move(source, destination, true);
                log.Info("Moved " + source + " to " + destination);
            }
            catch (Exception ex)
            {
                log.Info("Unable to move " + source + " to " + destination + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a file; a missing file is not an error, and a failure is logged, not thrown.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                log.Info("Deleted " + path);
            }
            catch (Exception ex)
            {
                log.Info("Unable to delete " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes an embedded resource out as a file (the testupload command's sample download).
        /// </summary>
        public static void SaveResourceToFile(byte[] resource, string path)
        {
            try
            {
                File.WriteAllBytes(path, resource);
                log.Info("Saved " + resource.Length + " bytes to " + path);
            }
            catch (Exception ex)
            {
                log.Info("Unable to save the resource to " + path + ": " + ex.Message);
            }
        }

        // ---- band values --------------------------------------------------------------------

        /// <summary>
        /// The MK3 band key kept in session_data.band_id, blocked_bands and StuckDownloads, and used
        /// for the MK3 download file names: ten digits, "1000" then the band serial in four digits
        /// and the band id in two, so serial 300 and band 5 give "1000030005". The settings
        /// window's Create Session box reads it back the same way (serial at index 4, band id from
        /// index 8), and ActiveBandImport and FinishedDownloads expect all digits.
        /// </summary>
        public static string GenerateLegacyID(int serial, short bandID)
        {
            return "1000" + serial.ToString("D4") + bandID.ToString("D2");
        }

        /// <summary>
        /// True when both 6-byte peer addresses are present and equal.
        /// </summary>
        public static bool ComparePeerAddress(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length < 6 || b.Length < 6)
            {
                return false;
            }
            for (int i = 0; i < 6; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bit number bit of value, counted from the least significant bit (bit 0).
        /// </summary>
        public static bool GetBit(byte value, int bit)
        {
            return ((value >> bit) & 1) == 1;
        }

        /// <summary>
        /// The nRF52 SAADC as the bands and docks use it: 14-bit results over a 3.6 V range (0.6 V
        /// reference, gain 1/6).
        /// </summary>
        private const double Nrf52FullScaleVolts = 3.6;
        private const double Nrf52Counts = 16384;

        /// <summary>
        /// Volts at the pin from a raw ADC result, divided by the divider ratio scale in front of
        /// it: 0.5 for a band battery, 0.091 for the dock supply, 0.001 for the dock current sense.
        /// For example 9000 counts with scale 0.5 give 3.96 V.
        /// </summary>
        public static double ConvertToVoltageNRF52(double raw, double scale)
        {
            return raw * Nrf52FullScaleVolts / Nrf52Counts / scale;
        }

        /// <summary>
        /// The same conversion for a status byte the band packed from its ADC result as
        /// (result - offset) / divisor: the result is raw × divisor + offset. The battery byte
        /// (offset 6143, divisor 16) covers 2.70 to 4.49 V, the power byte (offset 0, divisor 64)
        /// 0 to 7.17 V.
        /// </summary>
        public static double ConvertToVoltageNRF52Shift(short raw, double scale, int offset, int divisor)
        {
            return ConvertToVoltageNRF52((double)raw * divisor + offset, scale);
        }

        /// <summary>
        /// The status pressure byte is whole kPa, so one count is 10 hPa (the immunity test's
        /// tolerance); 101 gives 1010 hPa.
        /// </summary>
        public static double ConvertToHpa(short raw)
        {
            return raw * 10.0;
        }

        /// <summary>
        /// The status temperature byte is signed whole degrees C.
        /// </summary>
        public static double ConvertToDegreesC(short raw)
        {
            return raw;
        }

        /// <summary>
        /// The recorded temperature is a signed 16-bit value in hundredths of a degree C: 2815
        /// gives 28.15.
        /// </summary>
        public static double ConvertToDegreesCFull(int raw)
        {
            return raw / 100.0;
        }

        /// <summary>
        /// MK3 battery byte as a percentage: 140 (below which the band counts as very low battery,
        /// mode 9) is 0% and 255, the top of the byte, is 100%.
        /// </summary>
        public static int GetBatteryPercentage(double battery)
        {
            return Percentage(battery, 140, 255);
        }

        /// <summary>
        /// MK4 battery volts as a percentage of a lithium cell: 3.0 V is 0% and 4.2 V, full charge,
        /// is 100%.
        /// </summary>
        public static int GetBatteryPercentageMK4(double battery)
        {
            return Percentage(battery, 3.0, 4.2);
        }

        private static int Percentage(double value, double empty, double full)
        {
            double percent = (value - empty) / (full - empty) * 100;
            return (int)Math.Round(Math.Clamp(percent, 0, 100));
        }

        /// <summary>
        /// End-of-record code 6: the band was put back in the dock while it was recording (with
        /// mode 4 it gives "Band Redocked"). Other codes are shown as their number.
        /// </summary>
        private const short EOR_REDOCKED = 6;

        private static string EorText(short eor)
        {
            return eor == EOR_REDOCKED ? "Redocked" : eor.ToString();
        }

        /// <summary>
        /// End-of-record code of an MK3 band as text, stored in session_data.eor_trigger and sent
        /// as eorTrigger with its upload.
        /// </summary>
        public static string DecodeEORmk3(short eor)
        {
            return EorText(eor);
        }

        /// <summary>
        /// End-of-record code from byte 0 of an MK4 download's header, as text.
        /// </summary>
        public static string DecodeEORmk4(short eor)
        {
            return EorText(eor);
        }

        /// <summary>
        /// End-of-record code for the band log lines.
        /// </summary>
        public static string GetEORText(short eor)
        {
            return EorText(eor);
        }

        /// <summary>
        /// Band state as a label for the logs, the health post and the band firmware tab. The same
        /// numbers mean different things on the two dock types, so the legacy mode setting picks
        /// the table. MK4: 0 docked, 1 active, 2 and 3 recording, 4 end of record (to download), 5
        /// bad dock, 6 timed out, 20 and up a lane display. MK3: 1 available, 2 active, 3 data
        /// ready, 5 bad dock. Both: 7 blocked in warranty, 8 blocked out of warranty (set by the
        /// host), 9 battery very low. Other values are shown as their number.
        /// </summary>
        public static string GetStateText(short mode)
        {
            if (Properties.Settings.Default.dockLegacyMode == "MK3")
            {
                switch (mode)
                {
                    case 1: return "Available";
                    case 2: return "Active";
                    case 3: return "DataReady";
                    case 5: return "BadDock";
                }
            }
            else
            {
                switch (mode)
                {
                    case 0: return "Docked";
                    case 1: return "Active";
                    case 2: return "Recording";
                    case 3: return "Recording";
                    case 4: return "EndRecord";
                    case 5: return "BadDock";
                    case 6: return "TimedOut";
                }
                if (mode >= 20)
                {
                    return "Lane " + mode;
                }
            }
            switch (mode)
            {
                case 7: return "Blocked-IW";
                case 8: return "Blocked-OW";
                case 9: return "LowBattery";
            }
            return mode.ToString();
        }

        /// <summary>
        /// The dock's connection state (header byte 18). 5 is a connection to a band open, which a
        /// download needs; the others are shown as their number.
        /// </summary>
        public static string GetConnectionStateText(short state)
        {
            return state == 5 ? "ConnectionOpen" : "NotOpen (" + state + ")";
        }

        /// <summary>
        /// Milliseconds since age, a local-time millisecond stamp (DateTime.Now ticks / ticks per
        /// millisecond) of when a lane display was last heard.
        /// </summary>
        public static long GetLatency(long age)
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - age;
        }

        // ---- state --------------------------------------------------------------------------

        private static bool DockAttached()
        {
            return ComPort.portOpen || MainForm.HIDAttachedState;
        }

        /// <summary>
        /// The gate every network job checks: a dock is attached (the MK3 serial port is open or
        /// the MK4 HID dock is attached) and the internet test found the MELVIZA web API.
        /// </summary>
        public static bool CheckDockAndInternetStatusIsOK()
        {
            return InternetTest.internetResult && DockAttached();
        }

        /// <summary>
        /// Which part of the gate failed, for the "Skipped ..." log lines.
        /// </summary>
        public static string NotReadyReason()
        {
            var reasons = new List<string>();
            if (!DockAttached())
            {
                reasons.Add("no docking station is attached");
            }
            if (!InternetTest.internetResult)
            {
                reasons.Add("the internet test has not reached the MELVIZA web API");
            }
            return reasons.Count == 0 ? "the dock and the internet are ready" : string.Join(" and ", reasons);
        }

        /// <summary>
        /// The dock id: with the MK4 HID dock attached, the dock header's peer address as
        /// "AA-BB-CC-DD-EE-FF", else the MK3 dock serial ("0" when none has been read).
        /// </summary>
        public static string GetDockSerial()
        {
            if (MainForm.HIDAttachedState)
            {
                return BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6);
            }
            return DockStatus.serial.ToString();
        }

        /// <summary>
        /// The operating system's name and version, from the platform.
        /// </summary>
        public static string GetWindowsVersionInfo()
        {
            return PlatformServices.System.OsDescription();
        }

        /// <summary>
        /// The .NET runtime the program runs on, from the platform.
        /// </summary>
        public static string GetDotNetVersionInfo()
        {
            return PlatformServices.System.RuntimeDescription();
        }

        /// <summary>1 m in yards.</summary>
        private const double YardsPerMetre = 1.0936132983;

        /// <summary>
        /// The current pool length and its unit for display. The length is kept in metres; with
        /// convertToYards it is shown in yards to two decimals, so 22.86 m gives 25 yd.
        /// </summary>
        public static Tuple<double, string> checkUnits()
        {
            double length = Properties.Settings.Default.currentLength;
            if (Properties.Settings.Default.convertToYards)
            {
                return Tuple.Create(Math.Round(length * YardsPerMetre, 2), "yd");
            }
            return Tuple.Create(length, "m");
        }

        // ---- settings files -----------------------------------------------------------------

        private static string PoolSettingsFile => Path.Combine(AppPaths.Root, "poolsettings.json");

        private static readonly object poolSettingsLock = new object();

        /// <summary>
        /// Rewrites the pool settings file from the current settings, in the key names of the
        /// config API reply (ApiConfig.ParseJson), leaving out the two secrets (accessToken and
        /// healthPostApiKey, kept in settings.json), and with the manual proxy details that live
        /// only in MainForm. The file is written beside and then moved over the old one, so a
        /// reader never sees half a file. A failure is logged.
        /// </summary>
        public static void updatePoolSettingsJson()
        {
            try
            {
                var s = Properties.Settings.Default;
                JObject json = new JObject(
                    new JProperty("poolId", s.pool_ID),
                    new JProperty("poolName", s.poolName),
                    new JProperty("poolLengths", new JArray(s.poolLength1, s.poolLength2, s.poolLength3)),
                    new JProperty("enableMessageBox", s.messageAreaEnabled),
                    new JProperty("orangeSystem", s.orangeMode),
                    new JProperty("allowNonMelvizaCards", s.allowNonMelvizaCards),
                    new JProperty("stripPostfix", s.strip_Postfix),
                    new JProperty("stripPrefix", s.strip_Prefix),
                    new JProperty("cardPrefix", s.card_Prefix),
                    new JProperty("cardPrefix2", s.card_Prefix_2),
                    new JProperty("cardPrefix3", s.card_Prefix_3),
                    new JProperty("cardPostfix", s.card_Postfix),
                    new JProperty("removeZeros", s.remove_Zeros),
                    new JProperty("cardRegex", s.cardRegex),
                    new JProperty("operatorLogoUrl", s.operatorLogoURL),
                    new JProperty("poolHomepage", s.poolHomePage),
                    new JProperty("serviceExpiryDate", s.serviceExpiryDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                    new JProperty("paymentType", s.paymentType),
                    new JProperty("useWebHelpPage", s.helpWebpage),
                    new JProperty("minimiseMain", s.minimiseMain),
                    new JProperty("twentyBandMode", s.twentyBandMode),
                    new JProperty("newUserPrompt", s.newUserReminder),
                    new JProperty("enableSlave", s.enableSlave),
                    new JProperty("dockLegacyMode", s.dockLegacyMode),
                    new JProperty("useComPort", s.useComPort),
                    new JProperty("comPortReader", s.comPortReader),
                    new JProperty("useComPortTwo", s.useComPortTwo),
                    new JProperty("comPortReaderTwo", s.comPortReaderTwo),
                    new JProperty("enableScheduler", s.enableScheduler),
                    new JProperty("convertToYards", s.convertToYards),
                    new JProperty("supportEmail", s.supportEmail),
                    new JProperty("supportPhoneNo", s.supportPhoneNo),
                    new JProperty("enableGyro", s.enableGyro),
                    new JProperty("enableMI", s.enableMI),
                    new JProperty("downloadChannel", s.dockLegacyDownloadChannel.ToString()),
                    new JProperty("commsChannel", s.dockLegacyCommsChannel.ToString()),
                    new JProperty("dockNumber", s.dockNumber),
                    new JProperty("dutySetting", s.dutySetting),
                    new JProperty("activateFilter", s.activateFilter),
                    new JProperty("maximiseMain", s.maximiseMain),
                    new JProperty("kioskMode", s.kioskMode),
                    new JProperty("uiLanguage", s.uiLanguage),
                    new JProperty("dailyLogUpload", s.dailyLogUpload),
                    new JProperty("managedPc", s.managedPc),
                    new JProperty("teamViewerMinVersion", s.teamViewerMinVersion),
                    new JProperty("maxSwipeCharacters", s.card_Max_Length),
                    new JProperty("minSwipeCharacters", s.card_Min_Length),
                    new JProperty("proxyServer", s.proxyServer),
                    new JProperty("manualProxy", s.manualProxy),
                    new JProperty("serviceExpiryOveride", s.serviceExpiryOveride),
                    new JProperty("sendDebugSlackMessages", s.sendDebugSlackMessages),
                    new JProperty("sendSlackMessages", s.sendSlackMessages),
                    new JProperty("proxyHost", MainForm.proxyHost),
                    new JProperty("proxyPort", MainForm.proxyPort),
                    new JProperty("proxyUsername", MainForm.proxyUsername),
                    new JProperty("proxyPassword", MainForm.proxyPassword));

                lock (poolSettingsLock)
                {
                    string file = PoolSettingsFile;
                    string temp = file + ".tmp";
                    File.WriteAllText(temp, json.ToString(Formatting.Indented));
                    File.Move(temp, file, true);
                }
                log.Info("Pool settings saved to " + PoolSettingsFile);
            }
            catch (Exception ex)
            {
                log.Info("Unable to save the pool settings file " + ex);
            }
        }

        /// <summary>
        /// At start, reads the pool settings file back through ApiConfig.ParseJsonSecure, which
        /// restores the manual proxy details into MainForm. The other settings are already loaded
        /// from settings.json.
        /// </summary>
        public static void updateSettingsfromJSON()
        {
            string file = PoolSettingsFile;
            if (!File.Exists(file))
            {
                log.Info("No pool settings file yet (" + file + ")");
                return;
            }
            log.Info("Reading the proxy details from " + file);
            ApiConfig.ParseJsonSecure(file);
        }

        /// <summary>
        /// ParseJsonSecure's third format: a file that is neither protected text nor plain JSON.
        /// The text is returned as it is and ParseJsonSecure reports it if it does not parse.
        /// </summary>
        public static string DecryptFile(string path)
        {
            log.Info(path + " is neither protected nor plain JSON; reading it as it is");
            return File.ReadAllText(path);
        }

        // ---- actions ------------------------------------------------------------------------

        /// <summary>
        /// A check for updates that the user asked for (the Version and "!" buttons, the internet
        /// status text): the platform updater's "check", which on Windows asks the update service
        /// through WindowsUpdateState and on Linux runs the update script; both then show the
        /// update report. It runs off the calling thread because the Linux updater waits up to
        /// five seconds for the script.
        /// </summary>
        public static void checkForUpdates()
        {
            log.Info("Update check requested");
            Task.Run(() =>
            {
                try
                {
                    PlatformServices.Updater.Run("check");
                }
                catch (Exception ex)
                {
                    log.Info("Error starting the update check " + ex);
                }
            });
        }

        /// <summary>
        /// The installupdates command: the unattended run the nightly updater makes ("silent"),
        /// started now, with no message or report on the screen.
        /// </summary>
        public static void checkForUpdatesNow()
        {
            log.Info("Install updates requested");
            try
            {
                PlatformServices.Updater.Run("silent");
            }
            catch (Exception ex)
            {
                log.Info("Error starting the update install " + ex);
            }
        }

        private static string OperatorLogoFile => Path.Combine(AppPaths.Root, "operator_logo.png");

        private static readonly object logoLock = new object();

        /// <summary>
        /// The logo URL last downloaded in this run; null until the first download.
        /// </summary>
        private static string logoFetchedFrom;

        /// <summary>
        /// Fetches the operator logo once per run, and again whenever operatorLogoURL changes.
        /// </summary>
        public static void updateLogoImage()
        {
            updateLogoImage(false);
        }

        /// <summary>
        /// Downloads operatorLogoURL to operator_logo.png in the data root and asks the main window to show
        /// it; force downloads even when this URL was already fetched in this run. With no URL set,
        /// a stored logo is removed so the main window shows the default one. A failed download is
        /// logged and keeps the stored logo.
        /// </summary>
        public static void updateLogoImage(bool force)
        {
            lock (logoLock)
            {
                string url = (Properties.Settings.Default.operatorLogoURL ?? "").Trim();
                string file = OperatorLogoFile;
                if (url == "")
                {
                    logoFetchedFrom = "";
                    if (File.Exists(file))
                    {
                        DeleteFile(file);
                        MainForm.RequestUpdateLogoImage(file);
                    }
                    return;
                }
                if (!force && url == logoFetchedFrom && File.Exists(file))
                {
                    return;
                }
                try
                {
                    byte[] image;
                    using (var timeout = new CancellationTokenSource(MelvizaHttp.DefaultTimeout))
                    {
                        image = MelvizaHttp.Client.GetByteArrayAsync(url, timeout.Token).GetAwaiter().GetResult();
                    }
                    string temp = file + ".tmp";
                    File.WriteAllBytes(temp, image);
                    File.Move(temp, file, true);
                    logoFetchedFrom = url;
                    log.Info("Operator logo updated from " + url + " (" + image.Length + " bytes)");
                    MainForm.RequestUpdateLogoImage(file);
                }
                catch (Exception ex)
                {
                    log.Info("Unable to update the operator logo from " + url + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The training plan part of the lane display block (block bytes 25 onwards, see
        /// UserLookup.StoreLaneDisplayConfig), size bytes, unused bytes 0xFF. Layout, numbers low
        /// byte first like the block header: [0-1] plan pool length × 10, [2-21] plan name (20
        /// ASCII), then 30 sets of 77 bytes: [0-9] set name, [10-29] description line 1, [30-49]
        /// line 2, [50-51] distance (m), [52-53] rest interval (m), [54] rest time (s, 0-255),
        /// [55-64] pace name, [65-66] target pace, [67-76] stroke. 22 + 30 × 77 = 2332, the size
        /// the caller copies. Text shorter than its field is padded with spaces.
        /// </summary>
        public static byte[] generateTrainingDataPacket(UserLookup.TrainingPlanData data, UserLookup.TrainingPlanDataSet[] sets, int size)
        {
            var packet = new List<byte>();
            AddShort(packet, data.pool_length_override);
            AddText(packet, data.training_plan_name, 20);
            for (int i = 0; i < 30; i++)
            {
                UserLookup.TrainingPlanDataSet set = sets != null && i < sets.Length ? sets[i] : null;
                if (set == null)
                {
                    // No set in this slot: its 77 bytes stay 0xFF.
                    for (int n = 0; n < 77; n++) packet.Add(0xFF);
                    continue;
                }
                AddText(packet, set.set_name, 10);
                AddText(packet, set.set_desc_line1, 20);
                AddText(packet, set.set_desc_line2, 20);
                AddShort(packet, set.set_distance);
                AddShort(packet, set.set_rest_interval);
                packet.Add((byte)Math.Clamp(set.set_rest_time, 0, 255));
                AddText(packet, set.pace_name, 10);
                AddShort(packet, set.target_pace);
                AddText(packet, set.style, 10);
            }
            return ToBlock(packet, size);
        }

        /// <summary>
        /// The challenge part of the lane display block, size bytes, unused bytes 0xFF. Layout, low
        /// byte first: [0-1] pool length × 10 override, [2-31] challenge name (30 ASCII), [32-35]
        /// challenge total, [36-39] challenge completed.
        /// </summary>
        public static byte[] generateChallengeDataPacket(UserLookup.ChallengeData data, int size)
        {
            var packet = new List<byte>();
            AddShort(packet, data.pool_length_override);
            AddText(packet, data.challenge_name, 30);
            packet.AddRange(BitConverter.GetBytes(data.challenge_total));
            packet.AddRange(BitConverter.GetBytes(data.challenge_completed));
            return ToBlock(packet, size);
        }

        private static void AddShort(List<byte> packet, short value)
        {
            packet.Add((byte)(value & 0xFF));
            packet.Add((byte)((value >> 8) & 0xFF));
        }

        private static void AddText(List<byte> packet, byte[] text, int width)
        {
            for (int i = 0; i < width; i++)
            {
                packet.Add(text != null && i < text.Length ? text[i] : (byte)' ');
            }
        }

        /// <summary>
        /// Exactly size bytes: the fields, then 0xFF; fields past size are cut off.
        /// </summary>
        private static byte[] ToBlock(List<byte> packet, int size)
        {
            byte[] block = new byte[size];
            for (int i = 0; i < size; i++)
            {
                block[i] = i < packet.Count ? packet[i] : (byte)0xFF;
            }
            return block;
        }
    }
}
