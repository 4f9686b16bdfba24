/*
 * Holds the program's settings as one object whose properties are kept as JSON in settings.json
 * under the data root. Default loads the file once, on first use; a missing file gives the
 * defaults below, and so does a file that cannot be read or parsed, while keys this class does not
 * know are ignored. Save writes every setting back to the file it was loaded from.
 * productVersion and Database2ConnectionString are not kept in the file: they follow the running
 * build and AppPaths.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace windowsClubProject.Properties
{
    public sealed class Settings
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Settings));

        private static readonly Lazy<Settings> defaultInstance = new Lazy<Settings>(() => Load(AppPaths.SettingsFile));

        /// <summary>
        /// One shared lock, so two threads saving at once write the file one after the other.
        /// </summary>
        private static readonly object saveLock = new object();

        /// <summary>
        /// The version of this build as its files report it (for example "9.4.24.18"), without
        /// any "+commit" suffix the build appends.
        /// </summary>
        private static readonly string runningVersion =
            (typeof(Settings).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? typeof(Settings).Assembly.GetName().Version.ToString()).Split('+')[0];

        public static Settings Default => defaultInstance.Value;

        /// <summary>
        /// The file Load read and Save writes; a private field, so it is not written into the file.
        /// </summary>
        private string file;

        // Pool registration and web API access. An access token of "0" is not registered
        // (MainForm.NeedsRegistration opens SetupWindow), as a first start and a failed
        // registration leave it; the clearsettings command blanks both.
        public string pool_ID { get; set; } = "";
        public string access_Token { get; set; } = "0";
        public string xAPIKey { get; set; } = "";
        public bool dockAuthOnly { get; set; } = false;
        public bool dockSignInNeeded { get; set; } = false;
        public string dockToken { get; set; } = "";
        /// <summary>
        /// Stored in UTC; DateTime.MinValue when there is no token.
        /// </summary>
        public DateTime dockTokenDate { get; set; } = DateTime.MinValue;
        public int dockTokenId { get; set; } = 0;
        public string dockTokenSerial { get; set; } = "";

        // Pool details sent by the web API.
        public string poolName { get; set; } = "";
        public string poolHomePage { get; set; } = "";
        public string operatorLogoURL { get; set; } = "";
        public string supportEmail { get; set; } = "";
        public string supportPhoneNo { get; set; } = "";
        /// <summary>
        /// purchase_order, direct_debit or recurring_invoice; only direct_debit skips the expiry
        /// date.
        /// </summary>
        public string paymentType { get; set; } = "purchase_order";
        /// <summary>
        /// The date the Settings page saves for an empty expiry field: long past, so a station
        /// counts as expired until the pool's settings arrive.
        /// </summary>
        public DateTime serviceExpiryDate { get; set; } = new DateTime(2009, 9, 15);
        public bool serviceExpiryOveride { get; set; } = false;
        public string uiLanguage { get; set; } = "";
        public bool managedPc { get; set; } = false;
        public string teamViewerMinVersion { get; set; } = "";
        public DateTime patchCheckLast { get; set; } = DateTime.MinValue;
        public string patchCheckFlags { get; set; } = "";

        // Pool lengths in metres; 0 switches a length off.
        public double poolLength1 { get; set; } = 25;
        public double poolLength2 { get; set; } = 0;
        public double poolLength3 { get; set; } = 0;
        public bool poolLength1Enabled { get; set; } = true;
        public bool poolLength2Enabled { get; set; } = false;
        public bool poolLength3Enabled { get; set; } = false;
        public double currentLength { get; set; } = 25;
        public bool convertToYards { get; set; } = false;
        public bool enableScheduler { get; set; } = false;

        // Card swipes. An empty length, prefix, postfix or pattern is not applied.
        public bool allowNonMelvizaCards { get; set; } = false;
        public string card_Prefix { get; set; } = "";
        public string card_Prefix_2 { get; set; } = "";
        public string card_Prefix_3 { get; set; } = "";
        public string card_Postfix { get; set; } = "";
        public bool strip_Prefix { get; set; } = false;
        public bool strip_Postfix { get; set; } = false;
        public bool remove_Zeros { get; set; } = false;
        public string cardRegex { get; set; } = "";
        public string card_Min_Length { get; set; } = "";
        public string card_Max_Length { get; set; } = "";
        public bool newUserReminder { get; set; } = false;
        public bool useWristbandAPI { get; set; } = false;

        // Card readers on serial ports; "None" is no port chosen.
        public bool useComPort { get; set; } = false;
        public string comPortReader { get; set; } = "None";
        public bool useComPortTwo { get; set; } = false;
        public string comPortReaderTwo { get; set; } = "None";

        // The dock.
        /// <summary>
        /// "MK3" or "MK4".
        /// </summary>
        public string dockLegacyMode { get; set; } = "MK4";
        /// <summary>
        /// "1", "2" or "3"; "2" is what the dock number filter falls back to when it is off.
        /// </summary>
        public string dockNumber { get; set; } = "2";
        public bool activateFilter { get; set; } = false;
        public bool enableSlave { get; set; } = false;
        /// <summary>
        /// MK3 radio channels, one of 10 to 70; the dock is sent the value divided by 10.
        /// </summary>
        public short dockLegacyDownloadChannel { get; set; } = 10;
        public short dockLegacyCommsChannel { get; set; } = 20;
        /// <summary>
        /// Squeeze pressure level sent to the MK4 dock, 2 to 9.
        /// </summary>
        public int dutySetting { get; set; } = 5;
        public bool enableGyro { get; set; } = false;
        public bool enableMI { get; set; } = false;
        /// <summary>
        /// MK3 bands: the raw battery level below which a band is not offered (140 and below is
        /// very low).
        /// </summary>
        public int batteryThreshold { get; set; } = 150;
        /// <summary>
        /// MK4 bands, in volts: a band needs batteryThresholdMK6 and dockGoodThreshold to be
        /// offered, and batteryThresholdMK6High to be picked by fewest uses.
        /// </summary>
        public double batteryThresholdMK6 { get; set; } = 3.7;
        public double batteryThresholdMK6High { get; set; } = 3.9;
        public double dockGoodThreshold { get; set; } = 4.5;
        public bool bandTest { get; set; } = false;

        // The screen.
        public bool twentyBandMode { get; set; } = false;
        public bool messageAreaEnabled { get; set; } = false;
        public bool orangeMode { get; set; } = false;
        public bool helpWebpage { get; set; } = false;
        public bool bandInfoLabel { get; set; } = false;
        public bool minimiseMain { get; set; } = false;
        public bool maximiseMain { get; set; } = false;
        public bool kioskMode { get; set; } = false;
        public bool bareBones { get; set; } = false;

        // Network, messages and logs.
        public bool proxyServer { get; set; } = false;
        public bool manualProxy { get; set; } = false;
        public bool sendSlackMessages { get; set; } = false;
        public bool sendDebugSlackMessages { get; set; } = false;
        public bool dailyLogUpload { get; set; } = false;
        /// <summary>
        /// The day whose logs were last sent; DateTime.MinValue is none yet.
        /// </summary>
        public DateTime dailyLogUploadLast { get; set; } = DateTime.MinValue;
        public bool traceLogging { get; set; } = false;
        /// <summary>
        /// Stored in UTC; DateTime.MinValue while trace logging is off.
        /// </summary>
        public DateTime traceLoggingUntil { get; set; } = DateTime.MinValue;

        /// <summary>
        /// The running version, so it always matches the installed files.
        /// </summary>
        [JsonIgnore]
        public string productVersion => runningVersion;

        /// <summary>
        /// Opens Database2.db under the data root.
        /// </summary>
        [JsonIgnore]
        public string Database2ConnectionString => "Data Source=" + AppPaths.Database;

        /// <summary>
        /// Reads the settings from file; a missing, empty or damaged file gives the defaults.
        /// </summary>
        internal static Settings Load(string file)
        {
            Settings settings = null;
            if (File.Exists(file))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file));
                }
                catch (Exception ex)
                {
                    log.Warn("Couldn't read the settings in " + file + ", using the defaults: " + ex.Message);
                }
            }
            else
            {
                log.Info("No settings file at " + file + ", using the defaults");
            }
            // An empty file deserializes to null.
            settings ??= new Settings();
            settings.file = file;
            return settings;
        }

        public void Save()
        {
            lock (saveLock)
            {
                File.WriteAllText(file, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }
    }
}
