/*
 * Central static hub for the docking station. The GUI subscribes to its events and calls its
 * compose methods (idle status, band tiles, clicked-band text, config info), while worker code
 * calls the Request methods to push icon and text changes out. StartServices runs once: it starts
 * the HID threads and, unless in manufacture or bare-bones mode, the service threads, then arms
 * timers for per-second dock work, hourly log cleanup and two-minute download-folder cleanup. Dock
 * I/O runs through shared flags: any thread raises a public command flag, and the master and slave
 * read/write threads each send one 65-byte packet per exchange and hand the reply to DockParseHID.
 * A monitor thread rescans USB once a second and, holding the same per-dock lock the read/write
 * threads hold, opens, closes and retries devices, moving the attached and broken flags and dock
 * icons between connected, answered, error and disconnected.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using windowsClubProject.Platform;
using windowsClubProject.ResxFiles;
using windowsClubProject.Posts;
using windowsClubProject.Properties;

namespace windowsClubProject
{
    public static class MainForm
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MainForm));

        // GUI Events
        public static event Action<string, int> InfoLabelRequested;
        public static event Action<string> MessageBarRequested;
        public static event Action<string> LogoImageRequested;
        public static event Action GuiRefreshRequested;
        /// <summary>
        /// Each image event carries an icon index. The matching Request method stores it in a
        /// Last... property before raising it, so a window that subscribes later can read the
        /// current state.
        /// </summary>
        public static event Action<int> DockImageChanged;
        public static event Action<int> PowerImageChanged;
        public static event Action<int> SlaveDockImageChanged;
        public static event Action<int> SlavePowerImageChanged;
        public static event Action<int> InternetImageChanged;
        public static event Action<int> ReaderImageChanged;
        /// <summary>
        /// Raised only through UpdateBandsRequest, which drops the list instead while guiBusy is
        /// set.
        /// </summary>
        public static event Action<List<BandData>> BandsUpdateRequested;


        // MK5 data
        public static string operatingSystem = "";
        /// <summary>
        /// Seconds one wristband block is taken to need. DownloadPercent divides the time spent on
        /// the current block by this to add a partial block between block-count updates.
        /// </summary>
        private const double SecondsPerBlock = 5.0;

        /// <summary>
        /// Set by ComputeBandTiles for the length of one tile build; UpdateBandsRequest does not
        /// raise BandsUpdateRequested while it is true.
        /// </summary>
        public static bool guiBusy = false;
        public static bool showNoBandMessage = false;
        /// <summary>
        /// When true, each ComputeBandTiles call compares the new band list with the one kept in
        /// lastBSD and logs a pass or a fail.
        /// </summary>
        public static bool immunityTest = false;
        public static string proxyUsername = "";
        public static string proxyPassword = "";
        public static string proxyHost = "";
        public static string proxyPort = "";
        /// <summary>
        /// Gives the hard-drive warning in ComposeIdleStatus. It ranks below the dock connection
        /// and voltage messages and above the reader, sign-in and internet ones.
        /// </summary>
        public static bool hardDriveLow = false;
        public static string promoCode = "";
        public static string downloadPath = "unknown";
        public static string uploadPath = "unknown";
        public static int LastDockImage { get; private set; } = 0;
        /// <summary>
        /// The power images start at index 2, the same index every connect, error and disconnect
        /// callback below sets.
        /// </summary>
        public static int LastPowerImage { get; private set; } = 2;
        public static int LastSlaveDockImage { get; private set; } = 0;
        public static int LastSlavePowerImage { get; private set; } = 2;
        public static int LastInternetImage { get; private set; } = 0;
        /// <summary>
        /// The previous band list, used only for the immunity comparison.
        /// </summary>
        private static List<BandData> lastBSD = new List<BandData>();

        // MK6 code
        private static int progressStartP2;
        /// <summary>
        /// DownloadPercent state: the peer being tracked, P2 when tracking began, the last P2 seen
        /// and when it last changed. Setting progressPeer to "" makes the next download start
        /// tracking afresh.
        /// </summary>
        private static int progressLastP2;
        private static DateTime progressBlockStart;
        private static string progressPeer = "";
        private static bool triggerHIDReset = false;  // flag to request dock reset
        private static int HIDResetDelay = 3;         // seconds delay after triggering dock reset
        /// <summary>
        /// bayResetDelay counts down once a second in HidTimerTick. The bays go off when it equals
        /// bayResetOffAt and back on when it reaches 0, so with 6 and 4 they go off 2 s after the
        /// trigger and come on 4 s later.
        /// </summary>
        private static bool bayReset = false;         // flag to indicate dock bays have been reset
        private static bool triggerBayReset = false;  // flag to request dock bay reset
        private static int bayResetDelay = 3;         // seconds delay after triggering dock bay reset
        private static int bayResetOffAt = 4;         // bays go back on after this many seconds
        /// <summary>
        /// One-shot request flags. Any thread sets one; the master read/write thread sends the
        /// matching packet on its next exchange and clears it. Only one is sent per exchange, taken
        /// in the order of the if chain in ReadWriteThread.
        /// </summary>
        public static bool HIDCommandSet = false;
        public static bool HIDActivateCommandSet = false;
        public static bool HIDActivateCommandFirstPacketSet = false;
        /// <summary>
        /// Number of further 64-byte packets of an activate command still to send after the first
        /// one.
        /// </summary>
        public static int HIDCommandExtraPackets = 0;
        public static bool HIDDockDFU = false;
        public static bool HIDDockReset = false;
        public static bool HIDDockScanReset = false;
        public static bool HIDBaysOff = false;
        public static bool HIDBaysOn = false;
        public static bool PBModeOff = false;
        public static bool PBModeOn = false;
        /// <summary>
        /// Source for command packets. A plain command takes bytes 0-63; an activate command takes
        /// its first packet from 0 and each extra packet from 7 + (42 - remaining) * 64.
        /// </summary>
        public static byte[] HIDCommandMessage = new byte[3000];
        public static bool HIDDockSettings = false;
        /// <summary>
        /// Copied whole into bytes 1-64 of the next master packet when HIDDockSettings is set.
        /// </summary>
        public static byte[] HIDDockSettingsMessage = new byte[64];

        /// <summary>
        /// The slave equivalents, consumed by ReadWriteThreadSlave in the same way.
        /// </summary>
        public static bool HIDDockDFUSlave = false;
        public static bool HIDDockResetSlave = false;
        public static bool HIDBaysOffSlave = false;
        /// <summary>
        /// A positive value is sent once as command 7 with the value high byte first, then set back
        /// to 0.
        /// </summary>
        public static short HIDLegacySerialSlave = 0;
        public static bool HIDBaysOnSlave = false;
        public static bool HIDDockSettingsSlave = false;
        public static byte[] HIDDockSettingsMessageSlave = new byte[64];
        /// <summary>
        /// Attached means the device is open. Attached-but-broken means it was found on USB but
        /// would not open; the monitor then retries it on a countdown.
        /// </summary>
        public static bool HIDAttachedState = false;
        public static bool HIDAttachedButBroken = false;
        public static bool HIDAttachedStateSlave = false;
        public static bool HIDAttachedButBrokenSlave = false;
        public static bool legacySlave = false;
        /// <summary>
        /// Holds "device path: reason. hint" as built in FindUSBDevice. ClearLastError relies on
        /// that path prefix to clear only the error of the dock that recovered.
        /// </summary>
        public static string HIDLastError = "";

        // One HidDevice is not safe to share between threads; these locks
        // stop two transfers from overlapping, and let a close wait until
        // the transfer that is using the device has finished.
        private static readonly object masterLock = new object();
        private static readonly object slaveLock = new object();
        /// <summary>
        /// Makes StartHid run its scan and start its threads only once.
        /// </summary>
        private static bool hidStarted = false;
        /// <summary>
        /// Set to 5 when an open fails. Each monitor pass made while the dock is broken decrements
        /// it, and the open is retried when it reaches 0.
        /// </summary>
        private static int brokenRetryCountdown = 0;
        private static int brokenRetryCountdownSlave = 0;
        /// <summary>
        /// Signalled by StopHid. Each HID loop checks its own event to know when to exit.
        /// </summary>
        private static readonly ManualResetEvent ReadWriteThreadReset = new ManualResetEvent(false);
        private static readonly ManualResetEvent ReadWriteThreadSlaveReset = new ManualResetEvent(false);
        private static readonly ManualResetEvent HidMonitorReset = new ManualResetEvent(false);

        // The threads that write data (foreground threads), so a restart can
        // wait for them to finish before the process ends.
        private static readonly List<Thread> dataThreads = new List<Thread>();

        // HID Device IDs for both MK4 Dock Boards
        private const ushort VID_MK4 = 0x1915;
        private const ushort PID_MK4_MASTER = 0x222A;
        private const ushort PID_MK4_SLAVE = 0x222B;
        /// <summary>
        /// Open handles. They are replaced or nulled only while masterLock or slaveLock is held, so
        /// no Dispose can land during a Write or Read.
        /// </summary>
        private static IHidDevice masterDevice = null;
        private static IHidDevice slaveDevice = null;

        // VID and PID for original MK3 Master dock board
        private const ushort VID_LEGACY = 0x04D8;
        private const ushort PID_LEGACY = 0xF74F;

        /// <summary>
        /// Guard so StartServices runs only once.
        /// </summary>
        private static bool servicesStarted = false;

        // Manufacture mode startup
        private static bool MANUFACTURE_MODE = false;

        // Dock ScanReset if we haven't seen a band for 11 seconds
        private static short scanCount = 0;

        /// <summary>
        /// masterConnected marks that the device is open, and masterAnswered that a reply has
        /// arrived since then. Together they let HIDdockDisconnected tell a dock that never
        /// answered from one that did.
        /// </summary>
        private static bool masterAnswered = false;
        private static bool masterConnected = false;

        // Timers for recurring background work
        private static Timer secondTimer;
        /// <summary>
        /// Kept in fields so CloseAllThreads can dispose them. System.Threading.Timer runs its
        /// callbacks on pool threads, so they can overlap the GUI and HID threads.
        /// </summary>
        private static Timer hourTimer;
        private static Timer deleteOldFileTimer;
        private static Timer keyTimer;

        /// <summary>
        /// The Request methods only forward to their event. With no handler attached the ?. call
        /// does nothing, so worker code can call them before any window has subscribed.
        /// </summary>
        public static void RequestUpdateInfoLabel(string swipeData, int labelTime)
        {
            InfoLabelRequested?.Invoke(swipeData, labelTime);
        }

        public static void RequestUpdateMessageBarLabel(string messageData)
        {
            MessageBarRequested?.Invoke(messageData);
        }

        public static void RequestUpdateLogoImage(string logoLocation)
        {
            LogoImageRequested?.Invoke(logoLocation);
        }

        public static void RequestUpdateGui()
        {
            GuiRefreshRequested?.Invoke();
        }

        public static void RequestUpdateDockImage(int imageNumber)
        {
            // Stored before raising, so the Last... value stays right even when nobody is
            // subscribed.
            LastDockImage = imageNumber;
            DockImageChanged?.Invoke(imageNumber);
        }

        public static void RequestUpdatePowerImage(int imageNumber)
        {
            LastPowerImage = imageNumber;
            PowerImageChanged?.Invoke(imageNumber);
        }

        public static void RequestUpdateSlavePowerImage(int imageNumber)
        {
            LastSlavePowerImage = imageNumber;
            SlavePowerImageChanged?.Invoke(imageNumber);
        }
        internal static void RequestUpdateSlaveDockImage(int imageNumber)
        {
            LastSlaveDockImage = imageNumber;
            SlaveDockImageChanged?.Invoke(imageNumber);
        }

        public static void RequestUpdateInternetImage(int imageNumber)
        {
            LastInternetImage = imageNumber;
            InternetImageChanged?.Invoke(imageNumber);
        }

        /// <summary>
        /// Unlike the dock images, the reader image is not kept in a property.
        /// </summary>
        public static void RequestUpdateReaderImage(int imageNumber)
        {
            ReaderImageChanged?.Invoke(imageNumber);
        }

        public static void UpdateBandsRequest(List<BandData> inputBSD, long timeNowMilli)
        {
            // While a tile build is running the list is dropped with a log line; it is not queued
            // for later.
            if (!guiBusy)
            {
                BandsUpdateRequested?.Invoke(inputBSD);
            }
            else
            {
                log.Info($"Update bands - GUI IS BUSY");
            }
        }
        public static void RestartApplication()
        {
            // This call will relaunch the new version and then close down this one
            Application.Restart();
        }

        // The docking station supports 10 bands (original) or 20 band (extended) modes
        public static int BayCount
        {
            // Sets the number of tiles ComputeBandTiles builds: 20 in twenty-band mode, otherwise
            // 10.
            get { return Settings.Default.twentyBandMode ? 20 : 10; }
        }

        public static void ApplyGuiSettings()
        {
            // Ensure that the pool length array has correct availability (if any pool lengths are set to 0 it kills the cyclePoolLength)
            Settings.Default.poolLength1Enabled = Settings.Default.poolLength1 == 0 ? false : true;
            // A length of 0 marks that slot disabled, and CyclePoolLength skips disabled slots.
            // For example, lengths 25, 50 and 0 leave slots 1 and 2 enabled and slot 3 disabled.
            Settings.Default.poolLength2Enabled = Settings.Default.poolLength2 == 0 ? false : true;
            Settings.Default.poolLength3Enabled = Settings.Default.poolLength3 == 0 ? false : true;
        }

        public static string GetConfigLabelText()
        {
            return GlobalStrings.TechnicalSupportText + Settings.Default.supportPhoneNo + "  |  " + Settings.Default.supportEmail
                + "  |  " + Settings.Default.poolName + "  |  " + Settings.Default.dockLegacyMode
                + "  |  Docking Station: " + Settings.Default.dockNumber;
        }

        public static string GetLengthLabelText()
        {
            // checkUnits gives the current length and its unit; the text is the two joined by a
            // space.
            Tuple<double, string> units = CommonFunctions.checkUnits();
            return units.Item1.ToString() + " " + units.Item2;
        }

        public static string GetStartupInfoText()
        {
            string answer = GlobalStrings.StartingText;
            // Check for number of days left of service
            Tuple<int, string> serviceEnd = GuiSetup.ServiceExpiry();
            // Service-expiry codes 1, 2 and 3 carry a message that replaces the starting text;
            // every other code keeps the starting text.
            if (serviceEnd.Item1 == 1 || serviceEnd.Item1 == 2 || serviceEnd.Item1 == 3)
            {
                log.Info(serviceEnd.Item2);
                answer = serviceEnd.Item2;
            }
            return answer;
        }

        /// <summary>
        /// Checks conditions in priority order and the first match wins: MK4 dock missing, low dock
        /// voltage, low disk, reader one fault, sign-in needed, internet down, then the normal or
        /// expiry text. warning is set only for the disk and sign-in cases. clearBands is set only
        /// when an MK4 dock is absent. Returns null when nothing matches, for example an expiry
        /// code outside 0-3.
        /// </summary>
        public static string ComposeIdleStatus(out bool warning, out bool clearBands)
        {
            // compose the dock status string to display on GUI
            string countString = GuiSetup.GetActiveBandCount();
            string promoText = "";
            Tuple<int, string> serviceEnd = GuiSetup.ServiceExpiry();
            string answer = null;
            warning = false;
            clearBands = false;

            if (!promoCode.Equals(""))
            {
                // The promo code goes two lines below the normal swipe prompt and is shown only
                // with it.
                promoText = Environment.NewLine + Environment.NewLine + promoCode;
            }
            // Check for any band status codes below
            if (!HIDAttachedState & Settings.Default.dockLegacyMode == "MK4")
            {
                answer = GlobalStrings.dockConnectionErrorMK4;
                // Clearing publicBSD here means bands from a dock that has gone do not show on the
                // next tile build.
                clearBands = true;
                ParseBandStatus.publicBSD.Clear(); // remove result of any previous connected dock
            }
            else if (DockStatus.dockVoltage < 8 & Settings.Default.dockLegacyMode == "MK4")
            {
                // A dock voltage below 8 gives the connection error even while the MK4 dock is
                // attached.
                answer = GlobalStrings.dockConnectionErrorMK4;
            }
            else if (DockStatus.dockVoltage < 8 & Settings.Default.dockLegacyMode != "MK4")
            {
                answer = GlobalStrings.dockConnectionError;
            }
            else if (hardDriveLow)
            {
                warning = true;
                answer = GlobalStrings.hardDriveLow;
            }
            else if (ReaderComPort.cardReaderFault)
            {
                answer = GlobalStrings.ReaderFailText;
            }
            else if (DockAuth.SignInNeeded && !DockAuth.SigningIn)
            {
                // Not shown while a sign-in is in progress. The wording depends on whether
                // dockSignInNeeded is set.
                warning = true;
                answer = (Settings.Default.dockSignInNeeded ? "This docking station needs signing in again." : "This docking station needs signing in.")
                    + Environment.NewLine + "An operator can click the padlock icon to sign in.";
            }
            else if (!InternetTest.internetResult)
            {
                answer = GlobalStrings.InternetFailText;
            }
            else if (serviceEnd.Item1 == 0 && showNoBandMessage)
            {
                // With no expiry message, showNoBandMessage picks the no-band text over the swipe
                // prompt; both show the active band count.
                answer = GlobalStrings.NoBandText + Environment.NewLine + countString;
            }
            else if (serviceEnd.Item1 == 0)
            {
                answer = GlobalStrings.PleaseSwipeCardText + Environment.NewLine + countString + promoText;
            }
            else if (serviceEnd.Item1 == 1)
            {
                answer = serviceEnd.Item2;
            }
            else if (serviceEnd.Item1 == 2)
            {
                answer = serviceEnd.Item2;
            }
            else if (serviceEnd.Item1 == 3)
            {
                answer = serviceEnd.Item2;
            }

            // Runs on every call, whatever text was chosen, and looks at both readers, while the
            // text above only checks reader one.
            if (ReaderComPort.cardReaderFault | ReaderComPortTwo.cardReaderFault)
            {
                RequestUpdateReaderImage(0);
            }
            else
            {
                RequestUpdateReaderImage(1);
            }

            return answer;
        }

        // % of the way through the current download, going by the wristband's own
        // block count plus the time spent on the current block (about 5 s each).
        private static int DownloadPercent(string peer)
        {
            // A new peer restarts tracking from the current P2. A changed P2 on the same peer
            // restarts the timer for the block in progress.
            int blockNow = DownloadManager.P2;
            DateTime now = DateTime.UtcNow;

            if (peer != progressPeer)
            {
                progressPeer = peer;
                progressStartP2 = progressLastP2 = blockNow;
                progressBlockStart = now;
            }
            else if (blockNow != progressLastP2)
            {
                progressLastP2 = blockNow;
                progressBlockStart = now;
            }

            // total is the number of blocks from where tracking began to the swim's end.
            int total = DownloadManager.currentEndP2 - progressStartP2;
            // With a span of zero or less, such as no end set or tracking that began at or past
            // the end, the result is 100 only when P2 has reached a known end, and 0 otherwise.
            if (total <= 0)
            {
                // told nothing about how big the swim is
                return blockNow >= DownloadManager.currentEndP2 && DownloadManager.currentEndP2 > 0 ? 100 : 0;
            }

            // whole blocks done, plus how far the current block has got
            double done = (blockNow - progressStartP2) +
                Math.Min((now - progressBlockStart).TotalSeconds / SecondsPerBlock, 0.9);
            // Example: start 100, end 110, P2 now 103 and 2.5 s into the block gives done = 3 +
            // min(2.5 / 5, 0.9) = 3.5, so 35%. The 0.9 cap keeps a slow block from counting as
            // finished before P2 moves. The clamp covers P2 running past the end or going
            // backwards.
            return Math.Clamp((int)(100.0 * done / total), 0, 100);
        }

        // Which confirmed band is being fetched from an MK3 dock.  The power-on
        // packet the band serial comes in is not confirmed until the end of the
        // swim, which is too late to move it to the front.
        public static int MK3DownloadingBand(List<BandData> bands)
        {
            // captured once, so the download thread clearing it in between
            // can't change it part way through
            string legacyID = ComPort.downloadLegacyID;
            // Returns -1 when no band number is set or no legacy ID has been captured.
            if (ComPort.currentDownloadingBand == 0 || string.IsNullOrEmpty(legacyID))
            {
                return -1;
            }

            // set aside for a human (swim running out, or a wristband that keeps
            // failing), so it is no longer in the downloading state on the screen
            if (StuckDownloads.IsSetAside(legacyID))
            {
                return -1;
            }

            // Matches on status 3 and on the legacy ID rebuilt from each band's serial and band
            // ID. FindIndex gives -1 when no band matches.
            return bands.FindIndex(b => b.mode == 3 && CommonFunctions.GenerateLegacyID(b.serial, b.bandID) == legacyID);
        }

        /// <summary>
        /// Builds one frame of BayCount tiles, all blank with image 0 to start. Tile 0 takes the
        /// downloading band if there is one, then the other bands fill the following tiles in list
        /// order until the tiles run out. Band is the 1-based position in the list. guiBusy is held
        /// for the build, so UpdateBandsRequest drops updates meanwhile. Any exception is logged
        /// and the partly filled frame is still returned.
        /// </summary>
        public static BandTileFrame ComputeBandTiles(List<BandData> source)
        {
            int bays = BayCount;
            var frame = new BandTileFrame { Tiles = new BandTile[bays] };
            for (int i = 0; i < bays; i++) frame.Tiles[i] = new BandTile { ImageIndex = 0, Text = "" };

            guiBusy = true;
            try
            {
                // The build works on a copy of the list, so the caller's list can change during
                // the build without upsetting the loop below.
                List<BandData> powerBSD = new List<BandData>(source);

                if (immunityTest)
                {
                    // Passes only when the band count is unchanged and no band present in both
                    // lists has moved more than 0.1 in battery or power or more than 10 in
                    // pressure.
                    if (ImmunityTestCheck(powerBSD, lastBSD))
                    {
                        log.Info($"IMMUNITY TEST PASS ***");
                    }
                    else
                    {
                        log.Info($"IMMUNITY TEST FAIL ***");
                    }
                    lastBSD = new List<BandData>(powerBSD); // store for comparison next time through
                }

                if (Settings.Default.bareBones)
                    log.Info("***BASIC SYSTEM MODE***");

                // Chosen from the legacy-mode setting, not from whether an HID dock is attached.
                bool MK4Mode = Settings.Default.dockLegacyMode == "MK4";

                int imageNumber = 0;            // next tile to fill
                string downloadPeerString = ""; // ID of band currently downloading
                int mode;                       // band status variable

                // check for dock downloading band (show first on list)
                int mk3Downloading = -1;     // MK3 dock: index in the bands list of the confirmed band being fetched, if any
                // MK4 path. The downloading peer is matched on the first 6 bytes of its address. A
                // peer that is missing from the list gives index -1, so Band 0.
                if (DownloadManager.currentlyDownloading && MK4Mode)
                {
                    downloadPeerString = BitConverter.ToString(DownloadManager.currentPeer, 0, 6);
                    int downloadPeerIndex = powerBSD.FindIndex(b =>
                        BitConverter.ToString(b.peerAddress, 0, 6) == downloadPeerString);

                    var labelText = DownloadManager.currentBandID.ToString();

                    frame.Tiles[0] = new BandTile
                    {
                        ImageIndex = 3,
                        Text = labelText,
                        Band = downloadPeerIndex + 1,
                    };
                    frame.ShowProgress = true;

                    // calculate % of the way through the current download,
                    // using the count the wristband sent (see DownloadPercent)
                    int downloadPercentage = DownloadPercent(downloadPeerString);

                    // use bins to only log progress when it moves 10%
                    LogLevels.InfoOnChange(log, "download progress", (downloadPercentage / 10).ToString(),
                        "Download progress = " + downloadPercentage.ToString() + "%");

                    // progress shown on the downloading tile
                    frame.ProgressPercent = downloadPercentage;
                    // Tile 0 is taken, so the loop fills from tile 1. The progress log uses
                    // percent / 10 as its change key, so 34% and 39% share bin 3 and only a move
                    // into a new tenth logs again.
                    imageNumber = 1;
                }
                // MK3 legacy: put the band being fetched first, otherwise it does not
                // show as downloading until the swim is over and the confirmed packet arrives.
                else if (!MK4Mode && ComPort.currentDownloadingBand != 0 &&
                         (mk3Downloading = MK3DownloadingBand(powerBSD)) >= 0)
                {
                    // The assignment inside the condition keeps the index, so the loop below can
                    // skip that band. MK3DownloadingBand is only called once a band number is set.
                    var active = powerBSD[mk3Downloading];
                    frame.Tiles[0] = new BandTile
                    {
                        ImageIndex = 3,
                        // same label as the other tiles on an MK3 dock
                        Text = Settings.Default.bandInfoLabel
                            ? active.serial.ToString() + " : " + active.bandID.ToString()
                            : active.bandID.ToString(),
                        Band = mk3Downloading + 1,
                    };
                    // the MK3 dock gives no block count, so the progress has no percentage
                    frame.ShowProgress = true;
                    frame.ProgressIndeterminate = true;
                    // Cleared so the next MK4 download starts DownloadPercent from its own P2.
                    progressPeer = "";
                    imageNumber = 1;
                }
                else
                {
                    progressPeer = "";
                }

                // loop through bands
                for (int i = 0; i < powerBSD.Count && imageNumber < bays; i++)
                {
                    // mode starts as the raw band status and is remapped to an image index below.
                    // In legacy mode a status with no mapping is shown as its own number.
                    mode = powerBSD[i].mode;
                    var peer = BitConverter.ToString(powerBSD[i].peerAddress, 0, 6);
                    bool show = true;

                    // skip the one already on show as the downloading band
                    if (downloadPeerString.Equals(peer) || i == mk3Downloading)
                    {
                        show = false;
                    }
                    else
                    {
                        if (MK4Mode) // chose to display info
                        {
                            // MK4 statuses map to images as follows: 0 and 6 by power and battery,
                            // 1 to 2, 4 to 3, 7 and 8 to 6, 5 to 8. Any other status is not shown.
                            double batteryThresholdMK6 = Settings.Default.batteryThresholdMK6;
                            double dockGoodThreshold = Settings.Default.dockGoodThreshold;
                            if (powerBSD[i].mode == 0 | powerBSD[i].mode == 6)  // available on dock
                            {
                                // Power is checked first, so a badly seated band shows the spanner
                                // whatever its charge. A battery exactly at the threshold gets
                                // amber, because a green tick needs the battery above it.
                                if (powerBSD[i].power < dockGoodThreshold)
                                {
                                    mode = 8; // Blocked Bad image battery incorrect power level show red spanner
                                }
                                // Test mode (use % of downloads to simulate manufacturing defects)
                                else if (BandTest.ShowSpanner(powerBSD[i]))
                                {
                                    mode = 8; // show red spanner
                                }
                                else if (powerBSD[i].battery > batteryThresholdMK6)
                                {
                                    mode = 1;  // show Green tick
                                }
                                else
                                    mode = 7;  // show amber battery image
                            }
                            else if (powerBSD[i].mode == 1)  // available on dock
                                mode = 2; // show green image with green 3D glasses
                            else if (powerBSD[i].mode == 4)  // downloading
                                mode = 3;
                            else if (powerBSD[i].mode == 7)  // blocked Fault3
                                mode = 6;
                            else if (powerBSD[i].mode == 8)  // blocked Fault2
                                mode = 6;
                            else if (powerBSD[i].mode == 5)  // bad dock
                                mode = 8;
                            else
                                show = false;
                        }
                        else // default is to do nothing, apart from check battery levels
                        {
                            // Legacy statuses 7 and 8 show image 6, 9 shows 7 and 5 shows 8. An
                            // available band (1) under the battery threshold shows 7. Everything
                            // else keeps its raw status.
                            double batteryThreshold = Settings.Default.batteryThreshold;
                            if (powerBSD[i].mode == 7)  // blocked Fault3
                                mode = 6;
                            else if (powerBSD[i].mode == 8)  // blocked Fault2
                                mode = 6;
                            else if (powerBSD[i].mode == 9)  // battery very low image
                                mode = 7;
                            else if (powerBSD[i].mode == 5)  // bad dock
                                mode = 8;
                            else if (mode == 1 & powerBSD[i].battery < batteryThreshold)
                                mode = 7;
                        }
                    }
                    if (show == true)
                    {
                        var labelText = "";

                        // set label text
                        if (Settings.Default.bandInfoLabel)
                        {
                            // With bandInfoLabel set, MK4 tiles show the peer address and MK3
                            // tiles show serial : band ID. Otherwise the tile shows the band ID,
                            // which on MK4 is left blank when it is 0 or above 100.
                            labelText = MK4Mode ? peer : powerBSD[i].serial.ToString() + " : " + powerBSD[i].bandID.ToString();
                        }
                        else
                        {
                            labelText = MK4Mode
                                ? (powerBSD[i].bandID > 100 | powerBSD[i].bandID == 0 ? "" : powerBSD[i].bandID.ToString())
                                : powerBSD[i].bandID.ToString();
                        }

                        frame.Tiles[imageNumber] = new BandTile
                        {
                            ImageIndex = (mode >= 0 && mode <= 8) ? mode : 0,
                            Text = labelText,
                            Band = i + 1,
                        };
                        imageNumber++;
                    }
                }
            }
            catch (Exception exc)
            {
                log.Debug($"Exception while updating band icons on GUI..." + exc?.ToString());
            }

            // Cleared after the catch, so an exception during the build does not leave updates
            // blocked.
            guiBusy = false;
            return frame;
        }

        // What to do when a band image is clicked, side effects stay here
        public static string BandClicked(short labelNumber, out string clipboardText)
        {
            // The dock is highlighted through HID when an MK4 dock is attached, otherwise through
            // ComPort.highlightBand. Every branch here follows HIDAttachedState rather than the
            // legacy-mode setting. The result is null for statuses with no text.
            string answer = null;
            if (MainForm.HIDAttachedState)
            {
                DockCommandsMK4.HighlightBandMK4(ParseBandStatus.GetBandPeer(labelNumber));
            }
            else
            {
                ComPort.highlightBand = labelNumber;
            }

            short mode = ParseBandStatus.GetBandMode(labelNumber);
            short id = ParseBandStatus.GetBandID(labelNumber);
            double battery = ParseBandStatus.GetBandBattery(labelNumber);
            double power = ParseBandStatus.GetBandPower(labelNumber);
            if (MainForm.HIDAttachedState)
            {
                // The clipboard gets the 6-byte peer address on an HID dock and the band serial
                // otherwise.
                clipboardText = BitConverter.ToString(ParseBandStatus.GetBandPeer(labelNumber), 0, 6);
            }
            else
            {
                clipboardText = ParseBandStatus.GetBandSerial(labelNumber).ToString();
            }

            if (MainForm.HIDAttachedState) // MK 6 dock
            {
                double batteryThresholdMK6 = Settings.Default.batteryThresholdMK6;
                double dockGoodThreshold = Settings.Default.dockGoodThreshold;
                // The percentage is only for display. The thresholds are compared with the raw
                // battery and power values.
                int batteryPercentage = CommonFunctions.GetBatteryPercentageMK4(battery);

                if (mode == 0 | mode == 6) // avaiable on dock
                {
                    // Band ID 0 with 0% battery gets the generic docked-band text ahead of the
                    // power and battery checks.
                    if (id == 0 & batteryPercentage == 0)
                    {
                        answer = string.Format(GlobalStrings.clickDockedBand);
                    }
                    else if (power < dockGoodThreshold) // dock bad
                    {
                        answer = string.Format(GlobalStrings.notDockedProperly, id);
                    }
                    else if (battery < batteryThresholdMK6) // battery low
                    {
                        answer = string.Format(GlobalStrings.DockedAndLowText, id, batteryPercentage);
                    }
                    else
                    {
                        answer = string.Format(GlobalStrings.DockedAndReadyText, id, batteryPercentage);
                    }
                }
                else if (mode == 4)     // downloading
                {
                    answer = string.Format(GlobalStrings.isDownloadingText, id);
                }
                else if (mode == 7)     // blocked Fault3
                {
                    answer = string.Format(GlobalStrings.BlockedFaultText3, id);
                }
                else if (mode == 8)     // blocked Fault2
                {
                    answer = string.Format(GlobalStrings.BlockedFaultText2, id);
                }
                // empty wristbands that are being component tested show a result here
                if (BandTest.On)
                {
                    // With component testing on, the test description replaces any status text,
                    // but only when the band can still be found.
                    BandData? band = ParseBandStatus.GetBand(labelNumber);
                    if (band.HasValue)
                    {
                        BandData b = band.Value;
                        answer = BandTest.Describe(b.bandID, b.BIT, b.frequency);
                    }
                }
            }
            else // legacy dock
            {
                double batteryThreshold = Settings.Default.batteryThreshold;
                int batteryPercentage = CommonFunctions.GetBatteryPercentage(battery);
                // Legacy numbering differs from MK4: 1 available, 2 busy, 3 downloading, 9 very
                // low battery.
                if (mode == 1) // avaiable on dock
                {
                    if (battery < batteryThreshold)
                        answer = string.Format(GlobalStrings.DockedAndLowText, id, batteryPercentage);
                    else
                        answer = string.Format(GlobalStrings.DockedAndReadyText, id, batteryPercentage);
                }
                else if (mode == 2) // busy
                {
                    answer = string.Format(GlobalStrings.isActiveText, id);
                }
                else if (mode == 3) // downloading
                {
                    answer = string.Format(GlobalStrings.isDownloadingText, id);
                }
                else if (mode == 7)     // blocked Fault3
                {
                    answer = string.Format(GlobalStrings.BlockedFaultText3, id);
                }
                else if (mode == 8)     // blocked Fault2
                {
                    answer = string.Format(GlobalStrings.BlockedFaultText2, id);
                }
                else if (mode == 9)     // battery very low image
                {
                    answer = string.Format(GlobalStrings.BatteryVeryLowText, id);
                }
                else if (mode == 5)     // bad dock
                {
                    answer = string.Format(GlobalStrings.notDockedProperly, id);
                }
            }
            return answer;
        }

        // Dock and Software Version text on bottom of CONFIG menu
        public static string GetInfoText()
        {
            // Dock Board Serial Number
            int dockserialNo = 0;
            string dockPort = "";
            // The serial is shown only for an MK3 dock reporting a positive serial, together with
            // its port. An MK4 dock shows its 6-byte peer address instead.
            if (Settings.Default.dockLegacyMode == "MK3" & DockStatus.serial > 0)
            {
                dockserialNo = DockStatus.serial;
                dockPort = ComPort.dockPort;
            }

            string serialString;
            if (Settings.Default.dockLegacyMode == "MK4")
                serialString = BitConverter.ToString(DockStatus.dockPeerAddress, 0, 6);
            else
                serialString = dockserialNo != 0 ? dockserialNo.ToString() + " (" + dockPort + ")" : "";

            string endDateString;
            // Direct-debit pools show a fixed text in place of the expiry date.
            if (Settings.Default.paymentType == "direct_debit")
                endDateString = "Managed Manually";
            else
                endDateString = Settings.Default.serviceExpiryDate.ToString("D");
            
            // trigger health post to refresh info reported in the api in the next cycle
            ApiHealthPost.sendNewHealthPost = true;   
            
            // The second reader line appears only when useComPortTwo is set. The update channel is
            // added last and only when its service is installed.
            return Application.ProductName + " Version " + Settings.Default.productVersion + " " + Environment.NewLine +
                GlobalStrings.OSVersionText + CommonFunctions.GetWindowsVersionInfo() +
                Environment.NewLine +
                GlobalStrings.MachineNameText + Environment.MachineName + Environment.NewLine +
                GlobalStrings.SubscriptionEndsOnText + endDateString + "\n" +
                " Dock Serial Number: " + serialString + "\n" +
                " Current Reader Port: " + ReaderOneText() +
                (Settings.Default.useComPortTwo ? "\n" + " Second Reader Port: " + ReaderTwoText() : "") +
                UpdateChannelText();
        }

        private static string UpdateChannelText()
        {
            if (!WindowsUpdateState.ServiceInstalled)
            {
                return "";
            }
            // Capitalises the first letter, so "abc" becomes "Abc". name[0] needs the channel to
            // have at least one character.
            string name = WindowsUpdateState.Channel;
            return "\n Update Channel: " + char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        private static string ReaderOneText()
        {
            // Order of checks: reader turned off, then no port chosen, then the port currently in
            // use.
            if (!Settings.Default.useComPort)
            {
                return "Disabled";
            }
            if (Settings.Default.comPortReader == "None")
            {
                return "Not set";
            }
            return ReaderPortText(ReaderComPort.ReaderOneCurrentPort);
        }

        private static string ReaderTwoText()
        {
            if (Settings.Default.comPortReaderTwo == "None")
            {
                return "Not set";
            }
            return ReaderPortText(ReaderComPortTwo.ReaderTwoCurrentPort);
        }

        // A reader is noted as "Trying <port>" while it is being opened; the
        // port itself is described by the platform in either case.
        private static string ReaderPortText(string current)
        {
            // Null or empty is passed straight back, so nothing shows after the label.
            if (string.IsNullOrEmpty(current))
            {
                return current;
            }
            ISystemPlatform system = PlatformServices.System;
            if (current.StartsWith("Trying "))
            {
                // Keeps the prefix and describes only the port, so "Trying X" becomes "Trying "
                // plus the description of X.
                return "Trying " + system.DescribePort(current.Substring("Trying ".Length));
            }
            return system.DescribePort(current);
        }

        // Get Connectivity status for internet core services
        public static string GetInternetStatusText()
        {
            // Starts an update check as a side effect of asking for the status text.
            CommonFunctions.checkForUpdates();
            return InternetTest.CheckEndpoints() + Environment.NewLine + ApiHealthPost.GetMacAddress();
        }

        // Move on to the next enabled pool length
        public static string CyclePoolLength()
        {
            // Order is 1 to 2 to 3 and back to 1, skipping disabled slots. With lengths 25, 50 and
            // 0 and current 50, slot 3 is disabled so the length moves to 25. A current length
            // matching no slot goes to slot 1 if it is enabled. If no other slot is enabled the
            // length stays as it is.
            Settings settings = Settings.Default;

            if (settings.currentLength == settings.poolLength1)
            {
                if (settings.poolLength2Enabled)
                {
                    settings.currentLength = settings.poolLength2;
                }
                else if (settings.poolLength3Enabled)
                {
                    settings.currentLength = settings.poolLength3;
                }
            }
            else if (settings.currentLength == settings.poolLength2)
            {
                if (settings.poolLength3Enabled)
                {
                    settings.currentLength = settings.poolLength3;
                }
                else if (settings.poolLength1Enabled)
                {
                    settings.currentLength = settings.poolLength1;
                }
            }
            else if (settings.currentLength == settings.poolLength3)
            {
                if (settings.poolLength1Enabled)
                {
                    settings.currentLength = settings.poolLength1;
                }
                else if (settings.poolLength2Enabled)
                {
                    settings.currentLength = settings.poolLength2;
                }
            }
            else if (
                settings.currentLength != settings.poolLength1
                && settings.currentLength != settings.poolLength2
                && settings.currentLength != settings.poolLength3
                && settings.poolLength1Enabled)
            {
                settings.currentLength = settings.poolLength1;
            }

            Tuple<double, string> units = CommonFunctions.checkUnits();
            // Send new values to Scheduler to reset schedule
            Scheduler.overrideSchedule = true;
            return GlobalStrings.PoolSizeUpdatedText + units.Item1.ToString() + " " + units.Item2;
        }

        public static void ResetDocks()
        {
            log.Info($"Dock Power Button Clicked - Reset Dock");
            // Reset flags are raised only for HID docks that are attached. The COM-port reset flag
            // is always set.
            if (HIDAttachedState)
                HIDDockReset = true;
            if (HIDAttachedStateSlave)
                HIDDockResetSlave = true;
            ComPort.dockReset = true;
        }

        // a few legacy methods that are still used by GUI
        public static bool CheckSettingsPin(string pin)
        {
            // The fixed master value is always accepted. With the MK3 port open and no HID dock,
            // the second accepted PIN is the dock serial written twice, so 123 gives 123123. With
            // the port closed it is pool_ID written twice. With the port open and an HID dock,
            // only the fixed value works.
            string pinGiven = "<SETTINGS_MASTER_PIN>";
            if (ComPort.portOpen)
            {
                if (!HIDAttachedState)
                    pinGiven = DockStatus.serial.ToString() + DockStatus.serial.ToString();
            }
            else
            {
                pinGiven = Settings.Default.pool_ID.ToString() + Settings.Default.pool_ID.ToString();
            }

            return (pin == "<SETTINGS_MASTER_PIN>" | pin == pinGiven);
        }

        public static bool SettingsPinRequired
        {
            // False only when pool_ID is "14".
            get { return !Settings.Default.pool_ID.Equals("14"); }
        }

        private static bool ImmunityTestCheck(List<BandData> newData, List<BandData> last)
        {
            // Starts as a pass and any difference turns it into a fail: a changed band count, or a
            // battery, power or pressure change over its limit on a band found in both lists by
            // peer address. A band present in only one list is not compared value by value.
            bool answer = true;
            if (newData.Count != last.Count)
            {
                answer = false;
            }
            for (int i = 0; i < newData.Count; i++)
            {
                byte[] a = newData[i].peerAddress;
                for (int j = 0; j < last.Count; j++)
                {
                    if (a.SequenceEqual(last[j].peerAddress))
                    {
                        if (ValuesDifferDouble(newData[i].battery, last[j].battery, 0.1))
                            answer = false;

                        if (ValuesDifferDouble(newData[i].power, last[j].power, 0.1))
                            answer = false;

                        if (ValuesDifferDouble(newData[i].pressure, last[j].pressure, 10))
                            answer = false;
                    }
                }
            }
            return answer;
        }

        private static bool ValuesDifferDouble(double A, double B, double delta)
        {
            // True when A and B differ by more than delta. For example, 3.7 and 3.85 with delta
            // 0.1 give true, which counts as a failure above.
            return (Math.Abs(A - B) > delta);
        }

        // Open HID access to both dock masters (called at start of app)
        public static void StartHid()
        {
            // Runs once. The first scan is made before the threads start, so the attached flags
            // are already set when they begin; initial=true makes a missing dock get logged.
            if (hidStarted) return;
            hidStarted = true;

            FindUSBDevice(true);
            // The HID threads only talk to the dock and write no data of their
            // own, so they run in the background and can be stopped at any time.
            StartBackground(ReadWriteThread, "HID master");
            StartBackground(ReadWriteThreadSlave, "HID slave");
            StartBackground(HidMonitorThread, "HID monitor");
        }

        // Does not write swims into the database, or send anything to the dock,
        // so it can be told to close without losing data.
        private static void StartBackground(ThreadStart start, string name)
        {
            StartThread(start, name, false);
        }

        private static void StartForeground(ThreadStart start, string name)
        {
            StartThread(start, name, true);
        }

        private static void StartThread(ThreadStart start, string name, bool writesData)
        {
            // The wrapper logs an exception from the thread body instead of letting it end the
            // process. Threads that write data are foreground and are kept in dataThreads so
            // WaitForDataThreads can join them. The others are background and end with the
            // process.
            var thread = new Thread(() =>
            {
                try
                {
                    start();
                }
                catch (Exception exc)
                {
                    log.Error($"The " + name + " thread stopped: " + exc);
                }
            })
            { IsBackground = !writesData, Name = name };

            if (writesData)
            {
                lock (dataThreads)
                {
                    // Added before Start, so a thread that is already running is always in the
                    // list.
                    dataThreads.Add(thread);
                }
            }
            thread.Start();
        }

        // Waits for the data threads to close, for the RESTART. The others are
        // left to stop on their own: on a restart the process is going to end
        // straight away, which kills any background thread.
        public static void WaitForDataThreads(TimeSpan limit)
        {
            Thread[] toWaitFor;
            lock (dataThreads)
            {
                toWaitFor = dataThreads.ToArray();
            }

            // All threads share one deadline. With a limit of 10 s, if the first join takes 7 s
            // the next gets 3 s and any after that get zero, which only checks whether they have
            // already finished.
            var deadline = DateTime.UtcNow + limit;
            foreach (var thread in toWaitFor)
            {
                // A thread cannot finish while it is waiting on itself, so the caller is skipped.
                if (thread == Thread.CurrentThread)
                {
                    continue; // the one saying why the app is restarting
                }
                var remaining = deadline - DateTime.UtcNow;
                if (!thread.Join(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero))
                {
                    log.Info("The " + thread.Name + " thread was still busy after " +
                        limit.TotalSeconds + " s, closing anyway");
                }
            }
        }

        // Watches for the dock coming and going on its own (USB power-loss,
        // address change on reinsert) by polling once a second. The read/write
        // thread stays dumb: it only reports success or failure.
        private static void HidMonitorThread()
        {
            // WaitOne(1000) paces the scan at once a second, and returns true, ending the loop,
            // once StopHid signals.
            while (!HidMonitorReset.WaitOne(1000))
            {
                try
                {
                    FindUSBDevice(false);
                }
                catch (Exception exc)
                {
                    log.Debug("HID monitor error " + exc);
                }
            }
        }

        /// <summary>
        /// Takes one USB enumeration. Then, for each board under its own lock, it closes a handle
        /// whose dock has gone or changed path, opens a newly found dock, or retries a broken one
        /// on its countdown. initial is true only for the startup scan.
        /// </summary>
        private static void FindUSBDevice(bool initial)
        {
            List<HidDeviceInfo> devices = PlatformServices.Hid.Enumerate();

            // ---------- Master dock board ----------
            var masterInfo = devices.FirstOrDefault(d => d.VendorId == VID_MK4 && d.ProductId == PID_MK4_MASTER);
            lock (masterLock)
            {
                // When no board matches, FirstOrDefault gives a default entry whose DevicePath is
                // null, and that is what masterFound tests.
                bool masterFound = masterInfo.DevicePath != null;
                bool masterStillThere = masterDevice != null && masterFound
                    && masterDevice.DevicePath == masterInfo.DevicePath;

                // was connected, but that dock is no longer there: a different
                // dock now, or none at all
                if (HIDAttachedState && !masterStillThere)
                {
                    // The handle is closed first and then the dock reported disconnected, so the
                    // open below can pick up a dock at a new path in this same pass.
                    CloseMaster();
                    HIDdockDisconnected();
                }

                if (!HIDAttachedState && masterFound
                    && (!HIDAttachedButBroken || --brokenRetryCountdown <= 0))
                {
                    masterDevice = PlatformServices.Hid.Open(masterInfo.DevicePath, out string openError);
                    if (masterDevice != null)
                    {
                        HIDdockConnected();
                    }
                    else if (GoneFromUsb(masterInfo.DevicePath))
                    {
                        // Unplugged between the scan and the open. Leave the
                        // state alone so the red icon waits for a dock that is
                        // actually connected, the same as when no dock is found.
                        log.Debug("HID dock MASTER unplugged while opening - " + masterInfo.DevicePath);
                    }
                    else
                    {
                        // found but it refused to open: admin rights, or something
                        // else is holding it
                        HIDLastError = masterInfo.DevicePath + ": " + openError + ". " +
                            PlatformServices.Hid.OpenFailureHint;
                        log.Info($"HID dock MASTER found but could not be opened - " + HIDLastError);
                        brokenRetryCountdown = 5;
                        HIDdockError();
                    }
                }
                else if (!masterFound && (initial || HIDAttachedButBroken))
                {
                    // log once at startup that there is no dock, and again when
                    // recovering from an error
                    HIDdockDisconnected();
                    // Only the startup scan logs the absence. After an error, the disconnected
                    // call alone clears the broken state and its icon.
                    if (initial) log.Debug("Didn't find HID MASTER dock to connect to...");
                }
            }

            // ---------- Slave dock board ----------
            var slaveInfo = devices.FirstOrDefault(d => d.VendorId == VID_MK4 && d.ProductId == PID_MK4_SLAVE);
            bool legacySlaveFound = false;
            // The MK4 slave board is preferred. The legacy MK3 board is looked for only when no
            // MK4 slave is found, and legacySlaveFound records which one was taken.
            if (slaveInfo.DevicePath == null)
            {
                // Fallback to legacy MK3 slave
                slaveInfo = devices.FirstOrDefault(d => d.VendorId == VID_LEGACY && d.ProductId == PID_LEGACY);
                legacySlaveFound = slaveInfo.DevicePath != null;
            }

            lock (slaveLock)
            {
                bool slaveFound = slaveInfo.DevicePath != null;
                bool slaveStillThere = slaveDevice != null && slaveFound
                    && slaveDevice.DevicePath == slaveInfo.DevicePath;

                // was connected, but that dock is no longer there: a different
                // dock now, or none at all
                if (HIDAttachedStateSlave && !slaveStillThere)
                {
                    CloseSlave();
                    HIDdockDisconnectedSlave();
                }

                if (!HIDAttachedStateSlave && slaveFound
                    && (!HIDAttachedButBrokenSlave || --brokenRetryCountdownSlave <= 0))
                {
                    if (legacySlaveFound)
                        legacySlave = true;
                    slaveDevice = PlatformServices.Hid.Open(slaveInfo.DevicePath, out string openError);
                    if (slaveDevice != null)
                    {
                        HIDdockConnectedSlave();
                    }
                    else if (GoneFromUsb(slaveInfo.DevicePath))
                    {
                        // Unplugged between the scan and the open. Leave the
                        // state alone so the red icon waits for a dock that is
                        // actually connected, the same as when no dock is found.
                        log.Debug("HID dock SLAVE unplugged while opening - " + slaveInfo.DevicePath);
                    }
                    else
                    {
                        // found but it refused to open: admin rights, or something
                        // else is holding it
                        HIDLastError = slaveInfo.DevicePath + ": " + openError + ". " +
                            PlatformServices.Hid.OpenFailureHint;
                        log.Info($"HID dock SLAVE found but could not be opened - " + HIDLastError);
                        brokenRetryCountdownSlave = 5;
                        HIDdockErrorSlave();
                    }
                }
                else if (!slaveFound && (initial || HIDAttachedButBrokenSlave))
                {
                    // see the master dock above: log at startup and after an
                    // error, and no more than that
                    HIDdockDisconnectedSlave();
                    if (initial)
                        log.Debug("Didn't find HID SLAVE dock to connect to...");
                }
            }
        }

        // A device that turned up in the scan may be gone by the time it is
        // opened, if the dock was taken out of its slot in that moment.
        // Re-checking the fresh scan tells that apart from a real problem.
        // If the scan itself fails the device is assumed to still be there.
        private static bool GoneFromUsb(string devicePath)
        {
            try
            {
                // A fresh scan that no longer lists the path means the dock was taken out. A
                // failed scan returns false, so the caller treats the open failure as a real
                // error.
                return !PlatformServices.Hid.Enumerate().Any(d => d.DevicePath == devicePath);
            }
            catch
            {
                return false;
            }
        }

        private static void CloseMaster()
        {
            // Called with masterLock held, from the monitor or from the master read/write thread.
            masterDevice?.Dispose();
            masterDevice = null;
        }

        private static void CloseSlave()
        {
            // Called with slaveLock held, in the same way as CloseMaster.
            slaveDevice?.Dispose();
            slaveDevice = null;
        }

        // ---------- HID state callbacks ----------

        // Counts reconnects of a dock that opens on USB but never answers,
        // so the repeats can be logged quietly.
        private static int quietReconnects = 0;
        private static DateTime quietSince;
        public static void HIDdockConnected()
        {
            // Dock image 1 shows until HIDdockAnswered moves it to 2.
            masterAnswered = false;
            masterConnected = true;
            RequestUpdateDockImage(1);
            RequestUpdatePowerImage(2);
            if (quietReconnects == 0)
            {
                // While quietReconnects is above 0, each reconnect is logged at trace and
                // summarised at info through InfoEvery with a ten-minute interval.
                log.Debug("HID dock MASTER connected... " + masterDevice?.DevicePath);
            }
            else
            {
                // a dock that opens but never answers is logged sparsely
                LogLevels.Trace(log, "HID dock MASTER connected again... " + masterDevice?.DevicePath);
                LogLevels.InfoEvery(log, "mk4 quiet", TimeSpan.FromMinutes(10),
                    "MK4 dock found on USB but not answering; reconnected " + quietReconnects +
                    " times since " + quietSince.ToString("HH:mm"));
            }
            if (bayReset == false)
            {
                // this triggers another dock bay reset that happens when HID connects first time
                log.Debug("Do a dock bay reset (on/off)");
                // Only the first connect since a disconnect schedules a bay off and on cycle:
                // delay 6 with the off point at 4 turns the bays off 2 s later and on again 4 s
                // after that.
                bayReset = true;
                bayResetOffAt = 4;
                bayResetDelay = 6;
                triggerBayReset = true;
            }
            HIDAttachedState = true;
            HIDAttachedButBroken = false;
            ClearLastError(masterDevice?.DevicePath);
        }

        private static void ClearLastError(string devicePath)
        {
            // only the error for the dock that just worked - the other dock
            // may still be holding an error of its own
            if (devicePath != null && HIDLastError.StartsWith(devicePath + ":"))
            {
                HIDLastError = "";
            }
        }

        public static void HIDdockError()
        {
            // Found but unopened shows dock image 1, the same icon as a dock that is open but has
            // not answered yet.
            RequestUpdateDockImage(1);
            RequestUpdatePowerImage(2);
            HIDAttachedState = false;
            HIDAttachedButBroken = true;
        }

        public static void HIDdockDisconnected()
        {
            RequestUpdateDockImage(0);
            RequestUpdatePowerImage(2);
            HIDAttachedState = false;
            HIDAttachedButBroken = false;
            // a dock that was connected but never answered is counted as a quiet reconnect
            if (masterAnswered || !masterConnected)
            {
                log.Debug("HID dock MASTER disconnected...");
            }
            else
            {
                // say it once at debug and keep the repeats at trace
                if (quietReconnects == 0)
                {
                    // quietSince marks the first silent disconnect of a run; later messages report
                    // the count since then.
                    quietSince = DateTime.Now;
                }
                quietReconnects++;
                if (quietReconnects == 1)
                    log.Debug("HID dock MASTER disconnected... (it never answered)");
                else
                    LogLevels.Trace(log, "HID dock MASTER disconnected... (it never answered)");
            }
            masterAnswered = false;
            masterConnected = false;
            // Cleared so the next connect runs another bay cycle.
            bayReset = false;
        }

        // Called once the dock actually answers, so the icon can show
        // the proper state instead of the one it is on in the meantime
        public static void HIDdockAnswered()
        {
            // Acts once per connection, since HIDdockConnected and HIDdockDisconnected reset
            // masterAnswered.
            if (masterAnswered) return;
            masterAnswered = true;
            RequestUpdateDockImage(2);
            // A reply ends a quiet run: the count is logged once at info and reset.
            if (quietReconnects > 0)
            {
                log.Info("MK4 dock answering after " + quietReconnects + " reconnects since " +
                    quietSince.ToString("HH:mm"));
                quietReconnects = 0;
            }
        }

        public static void HIDdockConnectedSlave()
        {
            // The slave shows image 2 straight away; there is no answered stage for it.
            RequestUpdateSlaveDockImage(2);
            HIDAttachedStateSlave = true;
            HIDAttachedButBrokenSlave = false;
            ClearLastError(slaveDevice?.DevicePath);
            log.Debug("HID dock SLAVE connected... " + slaveDevice?.DevicePath + (legacySlave ? " (legacy MK3)" : ""));
        }

        public static void HIDdockErrorSlave()
        {
            RequestUpdateSlaveDockImage(1);
            HIDAttachedStateSlave = false;
            HIDAttachedButBrokenSlave = true;
        }

        // Marks the SLAVE dock as disconnected; on a failed exchange the
        // monitor's next pass sees whether the device is gone and cleans up.
        public static void HIDdockDisconnectedSlave()
        {
            RequestUpdateSlaveDockImage(0);
            HIDAttachedStateSlave = false;
            HIDAttachedButBrokenSlave = false;
            log.Debug("HID dock SLAVE disconnected...");
            // Cleared here so the next slave found is classed afresh by FindUSBDevice.
            legacySlave = false;
        }

        // ---------- Read/write threads ----------

        private static void ReadWriteThread()
        {
            // 64 byte packets with an extra report byte at the front
            var writeBuffer = new byte[65];
            var readBuffer = new byte[65];
            // Offset into HIDCommandMessage of the activate packet being sent.
            int actualCommandPos = 0;

            do
            {
                try
                {
                    // While attached, each pass sends exactly one packet and reads one reply. The
                    // if chain takes the first pending request, so requests further down wait for
                    // later passes.
                    if (HIDAttachedState)
                    {

                        // HID
                        if (HIDActivateCommandSet)
                        {
                            if (HIDActivateCommandFirstPacketSet)
                            {
                                log.Debug("HID MK4 - Send HIDActivateCommand 1st Packet");
                                actualCommandPos = 0;
                            }
                            else
                            {
                                LogLevels.Trace(log, "HID MK4 - Send HIDActivateCommand Extra Packet # " + HIDCommandExtraPackets);
                                // Example with 2 extras: the first packet comes from offset 0,
                                // then 7 + 40 * 64 = 2567, then 7 + 41 * 64 = 2631. The last
                                // packet therefore always comes from 2631, and 42 extras start at
                                // 7.
                                actualCommandPos = 7 + (HIDCommands.ACTIVATE_COMMAND_PACKET_COUNT - HIDCommandExtraPackets) * 64;
                            }
                            // copy next 64 byte package to write buffer
                            writeBuffer[0] = 0;
                            Array.Copy(HIDCommandMessage, actualCommandPos, writeBuffer, 1, 64);

                            // The count drops only for extra packets. When it is 0 the activate
                            // request ends, which includes right after a first packet that has no
                            // extras.
                            if (HIDActivateCommandFirstPacketSet)
                                HIDActivateCommandFirstPacketSet = false;
                            else
                                HIDCommandExtraPackets--;

                            if (HIDCommandExtraPackets == 0)
                            {
                                HIDActivateCommandSet = false;
                            }
                        }
                        else if (HIDCommandSet)
                        {
                            LogLevels.Trace(log, "HID MK4 - Send HIDCommand");
                            // copy next 64 byte package to write buffer
                            writeBuffer[0] = 0;
                            Array.Copy(HIDCommandMessage, 0, writeBuffer, 1, 64);

                            HIDCommandSet = false;
                        }
                        else if (HIDDockDFU)
                        {
                            log.Debug("HID MK4 - Send HIDDockDFU");
                            FillCommand(writeBuffer, 1);
                            HIDDockDFU = false;
                        }
                        else if (HIDDockReset)
                        {
                            log.Debug("HID MK4 - Send HIDDockReset");
                            FillCommand(writeBuffer, 2);
                            HIDDockReset = false;
                        }
                        else if (HIDDockScanReset)
                        {
                            log.Debug("HID MK4 - Send HIDDockScanReset");
                            FillCommand(writeBuffer, 3);
                            HIDDockScanReset = false;
                        }
                        else if (HIDBaysOn)
                        {
                            log.Debug("HID MK4 - Send HIDBaysOn");
                            FillCommand(writeBuffer, 6);
                            HIDBaysOn = false;
                        }
                        else if (HIDBaysOff)
                        {
                            log.Debug("HID MK4 - Send HIDBaysOff");
                            FillCommand(writeBuffer, 5);
                            HIDBaysOff = false;
                        }
                        else if (PBModeOn)
                        {
                            log.Debug("HID MK4 - Send PBModeOn");
                            FillCommand(writeBuffer, 11);
                            PBModeOn = false;
                        }
                        else if (PBModeOff)
                        {
                            log.Debug("HID MK4 - Send PBModeOff");
                            FillCommand(writeBuffer, 12);
                            PBModeOff = false;
                        }
                        else if (HIDDockSettings)
                        {
                            log.Debug("HID MK4 - Send HIDDockSettings");
                            // copy next 64 byte package to write buffer
                            writeBuffer[0] = 0;
                            Array.Copy(HIDDockSettingsMessage, 0, writeBuffer, 1, 64);

                            HIDDockSettings = false;
                        }
                        else
                        {
                            // Send normal data: command 10 with the dock number and duty setting
                            var dockNumber = System.Convert.ToInt16(Settings.Default.dockNumber);
                            // Status poll: byte 1 is command 10, byte 2 the dock number (3 or 2,
                            // anything else gives 1), byte 3 the duty setting, the rest 0xFF. A
                            // non-numeric dockNumber makes Convert.ToInt16 throw; the loop's catch
                            // logs it and nothing is sent that pass.
                            writeBuffer[0] = 0; // report byte at the front of the packet
                            writeBuffer[1] = 10;
                            if (dockNumber == 3) writeBuffer[2] = 3;
                            else if (dockNumber == 2) writeBuffer[2] = 2;
                            else writeBuffer[2] = 1;
                            writeBuffer[3] = System.Convert.ToByte(Settings.Default.dutySetting); // Added message fields for byte 3 to set squeeze pressure level from 2-9
                            for (uint i = 4; i < 65; i++)
                                writeBuffer[i] = 255;
                        }

                        // write and read - read blocks for up to a second,
                        // the lock is held while the device is in use
                        bool masterFailed = false;
                        // Write and the blocking Read run under masterLock, so the monitor cannot
                        // dispose the device mid-transfer. A failed write or read closes the
                        // device and marks it unplugged, and the monitor's next scan reopens it if
                        // it is still on USB.
                        lock (masterLock)
                        {
                            if (masterDevice != null && masterDevice.Write(writeBuffer, 65))
                            {
                                readBuffer[0] = 0;
                                // When Read returns false without setting masterFailed, the reply
                                // is skipped and the device stays open for the next pass.
                                if (masterDevice.Read(readBuffer, 1000, out masterFailed))
                                {
                                    DockParseHID.ParseRecievedHIDPacket(readBuffer);
                                }
                            }
                            else if (masterDevice != null)
                            {
                                masterFailed = true;
                            }
                            else
                            {
                                // not running, or its dock went away (the monitor sorts it)
                                Thread.Sleep(50);
                            }
                            if (masterFailed)
                            {
                                log.Info("HID MK4 - master dock I/O failed, treating as unplugged");
                                CloseMaster();
                                HIDdockDisconnected();
                            }
                        }
                    }
                    else if (ReadWriteThreadReset.WaitOne(100))
                    {
                        // pause 100ms while the master dock is not connected
                        log.Info("Closing ReadWriteThread");
                        // When not attached, each pass waits up to 100 ms for the reset event and
                        // the thread ends once it is signalled.
                        return;
                    }
                }
                catch (Exception exc)
                {
                    log.Debug(exc);
                }
            } while (!ReadWriteThreadReset.WaitOne(0));

            // The loop test WaitOne(0) does not wait. The master thread is paced by its read of up
            // to 1000 ms, or by the 50 ms sleep and 100 ms wait when idle.
            log.Info("Closing ReadWriteThread");
        }

        private static void ReadWriteThreadSlave()
        {
            // 64 byte packets with an extra report byte at the front
            var writeBuffer = new byte[65];
            var readBuffer = new byte[65];

            do
            {
                try
                {
                    // Same pattern as the master with fewer commands. Passes are paced by the 100
                    // ms wait in the loop test, and when not attached the thread just keeps
                    // waiting.
                    if (HIDAttachedStateSlave)
                    {
                        // HID
                        if (HIDDockDFUSlave)
                        {
                            log.Debug("HID MK4 SLAVE - Send HIDDockDFU");
                            FillCommand(writeBuffer, 1);
                            HIDDockDFUSlave = false;
                        }
                        else if (HIDDockResetSlave)
                        {
                            log.Debug("HID MK4 SLAVE - Send HIDDockReset");
                            FillCommand(writeBuffer, 2);
                            HIDDockResetSlave = false;
                        }
                        else if (HIDBaysOnSlave)
                        {
                            log.Debug("HID MK4 SLAVE - Send HIDBaysOn");
                            FillCommand(writeBuffer, 6);
                            HIDBaysOnSlave = false;
                        }
                        else if (HIDBaysOffSlave)
                        {
                            log.Debug("HID MK4 SLAVE - Send HIDBaysOff");
                            FillCommand(writeBuffer, 5);
                            HIDBaysOffSlave = false;
                        }
                        else if (HIDLegacySerialSlave > 0)
                        {
                            log.Debug("HID MK4 SLAVE - Send New Serial Number (Legacy only)");
                            writeBuffer[0] = 0;
                            writeBuffer[1] = 7;
                            // High byte first: 0x1234 is sent as 0x12 then 0x34.
                            writeBuffer[2] = (byte)((HIDLegacySerialSlave & 0xFF00) >> 8);
                            writeBuffer[3] = (byte)(HIDLegacySerialSlave & 0x00FF);
                            for (uint i = 4; i < 65; i++)
                                writeBuffer[i] = 0xFF;
                            HIDLegacySerialSlave = 0;
                        }
                        else if (HIDDockSettingsSlave)
                        {
                            log.Debug("HID MK4 SLAVE - Send HIDDockSettings");
                            // copy next 64 byte package to write buffer
                            writeBuffer[0] = 0;
                            Array.Copy(HIDDockSettingsMessageSlave, 0, writeBuffer, 1, 64);
                            HIDDockSettingsSlave = false;
                        }
                        else if (HIDDockDFUSlave)
                        {
                            // Only the slave's own flag; HIDDockDFU is for the master.
                            log.Debug("HID MK4 SLAVE - Send HIDDockDFU");
                            FillCommand(writeBuffer, 1);
                            HIDDockDFUSlave = false;
                        }
                        else
                        {
                            // Send normal data (command 0)
                            FillCommand(writeBuffer, 0);
                        }

                        bool slaveFailed = false;
                        lock (slaveLock)
                        {
                            if (slaveDevice != null && slaveDevice.Write(writeBuffer, 65))
                            {
                                readBuffer[0] = 0;
                                if (slaveDevice.Read(readBuffer, 1000, out slaveFailed)) // read for 1000mS
                                {
                                    DockParseHID.ParseRecievedHIDPacketSlave(readBuffer);
                                }
                            }
                            else if (slaveDevice != null)
                            {
                                slaveFailed = true;
                            }
                            // Only the slave is closed on failure; the master carries on.
                            if (slaveFailed)
                            {
                                log.Info("HID MK4 - slave dock I/O failed, treating as unplugged");
                                CloseSlave();
                                HIDdockDisconnectedSlave();
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    log.Debug(exc);
                }
            } while (!ReadWriteThreadSlaveReset.WaitOne(100));

            log.Info("Closing ReadWriteThreadSlave");
        }

        private static void FillCommand(byte[] buffer, byte command)
        {
            // Byte 0 is the report byte and always 0, byte 1 the command, and bytes 2-64 are 0xFF.
            // The buffer must hold 65 bytes.
            buffer[0] = 0;
            buffer[1] = command;
            for (uint i = 2; i < 65; i++)
                buffer[i] = 255;
        }
        
        /// <summary>
        /// Timer per-second tick - handles reset scheduling
        /// </summary>
        private static void HidTimerTick()
        {
            // Reset dock after delay
            if (triggerHIDReset)
            {
                // Called once a second from SecondTick, so the delays are counted in seconds.
                HIDResetDelay--;
                if (HIDResetDelay == 0)
                {
                    triggerHIDReset = false;
                    HIDDockReset = true;
                }
            }
            // Dock bay Reset - switches bays off, waits then turns dock bays back on
            if (triggerBayReset)
            {
                bayResetDelay--;
                // Bays off is requested at the off point and bays on at zero, and the cycle ends
                // there.
                if (bayResetDelay == bayResetOffAt)
                {
                    HIDBaysOff = true;
                }
                else if (bayResetDelay == 0)
                {
                    log.Debug("Dock bays on after bay reset");
                    // Bays on is sent only if the dock is still attached, but the cycle ends
                    // either way and bayReset is set.
                    if (HIDAttachedState)
                        HIDBaysOn = true;
                    triggerBayReset = false;
                    bayReset = true;
                }
            }
        }

        /// <summary>
        /// Switch the docking station bays off then back on after a few seconds (MK4 dock only)
        /// </summary>
        /// <param name="offSeconds">Seconds bays are off before turning back on</param>
        public static void ResetBays(int offSeconds)
        {
            if (!HIDAttachedState)
            {
                log.Info("No MK4 dock connected, so no bay reset");
                return;
            }
            log.Info("Bays off for " + offSeconds + " s, then back on");
            // With offSeconds 3 the delay starts at 4. The first tick brings it to 3, the off
            // point, so the bays go off; three ticks later it reaches 0 and the bays go on.
            bayResetOffAt = offSeconds;
            bayResetDelay = offSeconds + 1;
            triggerBayReset = true;
        }

        private static void StopHid()
        {
            // Only signals the three HID threads; it does not wait for them or close the devices.
            HidMonitorReset.Set();
            ReadWriteThreadReset.Set();
            ReadWriteThreadSlaveReset.Set();
        }

        public static bool NeedsRegistration {
            get {
                // True only when the access token is still "0" and the app is not in manufacture
                // mode.
                return Settings.Default.access_Token == "0" & MANUFACTURE_MODE == false;
            }        
        }

        // Starts HID and the background services, once only.
        public static void StartServices()
        {
            if (servicesStarted)
            {
                return;
            }
            // Set before any start-up work, so a second call returns even while the first is still
            // running.
            servicesStarted = true;
            log.Info("Application STARTED");
            log.Info("Docking station sign-in: " + DockAuth.StatusText());
            // off the start-up path
            Task.Run(() => DockAuth.CheckToken());

            // Get the operating system
            operatingSystem = CommonFunctions.GetWindowsVersionInfo();
            // Paths are copied into the public fields for other code to read.
            downloadPath = AppPaths.Download;
            uploadPath = AppPaths.Upload;

            // reading the device and watching for it to leave does not wait on anything below
            StartHid();

            // Update dockboard variables
            CommonFunctions.updateSettingsfromJSON();

            // Setup some GUI settings
            ApplyGuiSettings();

            // create sessionData table if it doesn't exist
            DatabaseQueries.CreateSessionDataTable();

            // Make blocked bands table in database if it doesn't exist
            DatabaseQueries.CreateBlockedBandsDataTable();

            // The MK3 COM-port dock thread is started only when not in MK4 mode.
            if (Settings.Default.dockLegacyMode != "MK4")  // don't start ComPort reads if using MK4
            {
                StartBackground(ComPort.ComPortThread, "MK3 dock");
            }

            // Neither manufacture mode nor bare-bones mode starts the service threads; only the
            // HID threads, any MK3 thread, the cleanup and the timers run.
            if (!MANUFACTURE_MODE & !Settings.Default.bareBones)
            {
                StartBackground(ApiHealthPost.HealthPostThread, "Health post");
                StartBackground(InternetTest.CheckInternetStatusThread, "Internet test");
                StartBackground(MessageBar.MessageBarThread, "Message bar");
                StartBackground(ApiWristband.ApiWristbandThread, "Wristband list");
                StartBackground(ApiActiveWristband.ApiActiveWristbandThread, "Active wristbands");
                StartBackground(updater.updaterThread, "Updater");
                StartBackground(SystemState.CheckSystemPerformance, "System state");
                StartBackground(Scheduler.SchedulerThread, "Scheduler");
                // Posts swims to the wristband API, so finishing a swim cannot wait on the network
                StartForeground(SwipePosts.SwipePostThread, "Swipe post");
                // These threads are foreground, so the process waits for them, and
                // WaitForDataThreads joins them before a restart.
                StartForeground(SwipeReceived.CheckSwipeThread, "Swipe");
                StartForeground(DownloadManager.DownloaderThread, "Downloader");
                StartForeground(Uploader.UploaderThread, "Uploader");
                StartForeground(LogfileUploader.LogfileUploaderThread, "Log upload");
                StartForeground(DockBays.DockBaysThread, "Dock bays");
                StartForeground(Decompressor.DecompressThread, "Decompressor");
                StartForeground(ReaderComPort.ReaderComPortThread, "Card reader 1");
                StartForeground(ReaderComPortTwo.ReaderComPortThread, "Card reader 2");
            }

            // Clean path of any bin file that doesn't get uploaded for some reason (every job triggered, regardless of mode)
            RemoveOldPostedBinFiles();

            // On startup set any row with download_complete = 1 and more than 30 days
            // old to user_key = 0, but leave its download_type field unchanged.
            RenameDownloadedRows();

            // tidy up old log and posted files at startup
            ClearLogsPostedOld();

            // Timers for recurring background work
            secondTimer = new Timer(_ => SafeTick(SecondTick), null, 1000, 1000);      // every second
            // The second timer first fires after 1 s. The hourly one first fires after an hour, so
            // start-up relies on the direct call above. The file cleanup runs every 2 minutes.
            // keyTimer starts disabled and KeyboardChar arms it.
            hourTimer = new Timer(_ => SafeTick(ClearLogsPostedOld), null, 3600000, 3600000);
            deleteOldFileTimer = new Timer(_ => SafeTick(RemoveOldMetaFiles), null, 120000, 120000);
            keyTimer = new Timer(_ => { lock (keyLock) keyboardInput = ""; }, null, Timeout.Infinite, Timeout.Infinite);

            log.Info($"Settings path " + AppPaths.SettingsFile);
        }

        // Keeps a throwing timer from killing the app
        private static void SafeTick(Action action)
        {
            // An unhandled exception in a System.Threading.Timer callback ends the process, so
            // every tick goes through here.
            try { action(); }
            catch (Exception exc) { log.Info("Timer error " + exc); }
        }

        // Per-second work: HID reset logic and dock scan reset
        private static void SecondTick()
        {
            // HID reset timing
            HidTimerTick();

            // Counts seconds in a row with an MK4 dock attached and no bands. At 11 it requests a
            // scan reset and starts counting again, so an empty dock is reset every 11 s.
            if (HIDAttachedState)
            {
                if (ParseBandStatus.publicBSD.Count == 0)
                {
                    scanCount += 1;
                }
                else
                {
                    scanCount = 0;
                }

                // If scanCount hits 11 seconds
                if (scanCount > 10)
                {
                    HIDDockScanReset = true;
                    scanCount = 0;
                }
            }
        }

        /// <summary>
        /// Built from key presses under keyLock, and cleared by Enter or 3 s after the last key.
        /// </summary>
        private static string keyboardInput = "";
        private static readonly object keyLock = new object();

        // A key typed on the keyboard automatically behaves as when
        // it comes straight from the reader (normally as a barcode).
        public static void KeyboardChar(char c)
        {
            lock (keyLock)
            {
                // Leading spaces are dropped, so "  AB" is stored as "AB"; spaces after the first
                // character are kept.
                if (c != ' ' || keyboardInput.Length > 0) // ignore spaces at the start
                {
                    keyboardInput += c;
                }
            }
            // Each key pushes the clear 3 s further on. Before StartServices and after
            // CloseAllThreads keyTimer is null, so the text is then not cleared on a timer.
            keyTimer?.Change(3000, Timeout.Infinite); // clear any stale text after 3 seconds
        }

        // Enter behaves as if received from the card
        public static void KeyboardEnter()
        {
            log.Info("ENTER KEY PRESSED");
            bool testMode = false;

            string swipeText;
            lock (keyLock)
            {
                // Taken and cleared in one step, so a key arriving meanwhile starts a new string.
                swipeText = keyboardInput;
                keyboardInput = "";
            }

            // Ignored if pool is set to 2921, 2922 or 3027 and the text begins with %
            int.TryParse(Settings.Default.pool_ID, out int pool);
            // A pool_ID that is not a number parses as 0, which is not one of the listed pools, so
            // the text goes through.
            if ((pool == 2921 | pool == 2922 | pool == 3027) && swipeText.StartsWith("%")) testMode = true;

            if (testMode == false)
            {
                if (swipeText.Length > 0)
                {
                    log.Info("Swipe string = " + LogSafe.Card(swipeText));
                    // Handed to the swipe thread in upper case, as a card swipe would be.
                    SwipeReceived.keyboardInput = swipeText.ToUpper();
                }
                else
                {
                    log.Info("No swipe string: an Enter with no card number, ignored");
                }
            }
        }

        // true while data is still being read down or sent up, or a legacy MK3
        // dock is still working through a swim: closing the app, or restarting
        // it, would cut those off.
        public static bool HasPendingTransfers
        {
            get
            {
                // Any one of a queued upload, a running download or an MK3 band number set counts
                // as pending.
                return Uploader.filesToUploadCount > 0
                    || DownloadManager.currentlyDownloading
                    || ComPort.currentDownloadingBand != 0;
            }
        }

        public static void CloseAllThreads()
        {
            // Signals every worker's reset event, stops HID and disposes the timers, but does not
            // wait; WaitForDataThreads does the waiting. An exception part way through skips the
            // remaining steps and is logged.
            log.Info("Closing down threads");
            try
            {
                ApiHealthPost.HttpPostReset.Set();
                SwipePosts.SwipePostReset.Set();
                ComPort.ComPortReset.Set();
                InternetTest.CheckInternetReset.Set();
                SwipeReceived.CheckSwipeReset.Set();
                DownloadManager.CheckDownloadManagerReset.Set();
                Uploader.UploaderReset.Set();
                Decompressor.DecompressReset.Set();
                LogfileUploader.LogfileUploaderReset.Set();
                MessageBar.MessageBarReset.Set();
                DockBays.DockBaysReset.Set();
                ApiWristband.ApiWristbandReset.Set();
                updater.updaterReset.Set();
                ApiActiveWristband.ApiActiveWristbandReset.Set();
                SystemState.CheckSystemReset.Set();
                ReaderComPort.ReaderComPortReset.Set();
                ReaderComPortTwo.ReaderComPortReset.Set();
                Scheduler.SchedulerReset.Set();
                StopHid();
                secondTimer?.Dispose();
                hourTimer?.Dispose();
                deleteOldFileTimer?.Dispose();
                keyTimer?.Dispose();
                keyTimer = null;
                log.Info("Threads set to close");
            }
            catch (Exception exc)
            {
                log.Info("Error closing threads " + exc);
            }
        }

        private static void RemoveOldPostedBinFiles()
        {
            // Shouldn't be required but do this just in case!
            try
            {
                log.Info($"Removing bin files older than 7 days from the posted folder");
                string[] binFiles = Directory.GetFiles(AppPaths.Posted);
                foreach (string file in binFiles)
                {
                    DateTime lastWriteTime = File.GetLastWriteTime(file);

                    // 10080 minutes is 7 × 24 × 60, so seven days before now.
                    DateTime removeFrom = DateTime.Now.AddMinutes(-10080); // minus 7 days in minutes
                    if (lastWriteTime < removeFrom)
                    {
                        // Any exception ends the loop, and files after it wait for the next start.
                        if (File.Exists(file))
                            File.Delete(file);
                    }
                }
            }
            catch (Exception exc)
            {
                log.Info($"Error trying to delete the old bin files in Posted: " + exc);
            }
        }

        private static void RemoveOldMetaFiles()
        {
            // Shouldn't be required but do this just in case!
            try
            {
                // CleanDownloadFolder gives back downloads that finished but were not uploaded,
                // and counts the abandoned files it removed.
                var stalled = FinishedDownloads.CleanDownloadFolder(
                    AppPaths.Download, AppPaths.Unmatched, DateTime.Now, out int removedAbandoned);

                // One identical log line is written per removed file.
                for (int i = 0; i < removedAbandoned; i++)
                {
                    log.Info($"Removing file older than 20 mins from the download folder");
                }

                // A finished download that has not been uploaded within 20 minutes
                // is kept and reported so it can be uploaded by hand.
                foreach (var (userID, savedFile, length) in stalled)
                {
                    log.Warn($"Download for {userID} ({length} bytes) finished but wasn't uploaded in 20 minutes: kept as {savedFile}");

                    string detail =
                        $"Wristband {userID} finished downloading on {Environment.MachineName} but its swim " +
                        $"wasn't uploaded within 20 minutes, so it needs uploading by hand. " +
                        $"Kept as {savedFile}.";

                    // Each alert is posted on a pool thread, so the timer tick does not wait on
                    // the network.
                    _ = Task.Run(() => slackPost.SendMessageToSlack(detail, true, "dock_software_alerts"));
                }
            }
            catch (Exception exc)
            {
                log.Info($"Error trying to delete the old meta files in Download: " + exc);
            }
        }

        private static void RenameDownloadedRows()
        {
            // Shouldn't be required but do this just in case!
            try
            {
                log.Info($"Renaming card_ids for uploaded sessions older than 30 days");
                // Runs only at start-up; StartServices calls it once.
                DatabaseQueries.RemoveSessionDataUserID();
            }
            catch (Exception exc)
            {
                log.Info($"Error trying to rename card_ids for uploaded sessions older than 30 days " + exc);
            }
        }

        private static void ClearLogsPostedOld()
        {
            // Shouldn't be required but do this just in case!
            log.Debug($"Clear out any log files in the UploadLogs folder");
            if (!Directory.Exists(AppPaths.UploadLogs))
            {
                log.Debug($"UploadLogs file folder is missing");
            }
            else if (!LogfileUploader.ClearUploadFolder(AppPaths.UploadLogs))
            {
                // a log upload was in progress, so a later pass removes them
                log.Info("Log upload still in progress, UploadLogs left as it is");
            }

            log.Debug($"Clear out any old log files");
            if (Directory.Exists(AppPaths.Logs))
            {
                string[] fileList = Directory.GetFiles(AppPaths.Logs);
                foreach (string file in fileList)
                {
                    FileInfo fileInfo = new FileInfo(file);

                    // Log files last written more than 7 days ago are deleted.
                    if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-7))
                    {
                        fileInfo.Delete();
                    }
                }
            }
            else
            {
                log.Debug($"Log file folder is missing");
                // A missing folder shows a message box and exits the application, from start-up or
                // from the hourly timer alike.
                MessageBox.Show("Log file folder is missing...");
                Application.Exit();
            }

            log.Debug($"Clear out any old binary files");
            if (Directory.Exists(AppPaths.Posted))
            {
                string[] fileList = Directory.GetFiles(AppPaths.Posted);
                foreach (string file in fileList)
                {
                    FileInfo fileInfo = new FileInfo(file);

                    // Here the limit is 30 days. At start-up RemoveOldPostedBinFiles has already
                    // removed posted files older than 7 days; the hourly passes only remove those
                    // older than 30.
                    if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-30))
                    {
                        fileInfo.Delete();
                    }
                }
            }
            else
            {
                log.Debug($"Posted file folder is missing");
                MessageBox.Show("Posted file folder is missing...");
                Application.Exit();
            }
        }
    }
}
