/*
 * Runs a background loop that finds a wristband dock on a serial port and then drives it. Each
 * pass handles at most one pending request left in the public static fields, such as lane display
 * data, activation, idle, page download, channel or MK4 peer messages. Only when none is waiting
 * does it poll band status, choose the next band to download and move finished files to the upload
 * folder. All traffic goes through SendMessageToDock, SendMessageToDockNoResponce and ReadByte,
 * and any port error runs DockLost so the next pass searches for the dock again. Watchdog compares
 * the loop heartbeat with the clock, closing the port first and restarting the app later if the
 * loop stays stuck.
 */
using System.IO.Ports;
using System;
using System.Collections.Generic;
using System.IO;
using windowsClubProject.Platform;
using System.Threading;
using System.Threading.Tasks;

namespace windowsClubProject
{
    public class ComPort
    {
        /// <summary>
        /// The loop waits on this event between passes, so setting it ends ComPortThread. The MK4
        /// connect step also waits on it for a one-second pause that ends early if it is set.
        /// </summary>
        public static ManualResetEvent ComPortReset = new ManualResetEvent(false);
        public static byte[] buffer = new byte[10];
        /// <summary>
        /// The one shared SerialPort. OpenPort replaces it on every probe and ClosePortQuietly
        /// disposes it, but the field keeps the disposed object until the next probe.
        /// </summary>
        public static SerialPort Port;
        /// <summary>
        /// Becomes true only after CheckForDock accepts a reply. While it is false, the loop
        /// searches ports instead of talking to the dock, and the send methods write nothing.
        /// </summary>
        public static bool portOpen = false;


        public static string dockPort = "";
        public static int dockType = DOCKTYPE_NONE; // 0 = not found, 3 = MK3 dock, 4 = MK4 dock
        public const int DOCKTYPE_NONE = 0;
        /// <summary>
        /// A non-zero value is a pending activation request. The value 255 sends the clear form of
        /// the command, and any other value sends the band ID's low byte.
        /// </summary>
        public static Int16 activateBand = 0;
        public static bool sendUserData = false;
        /// <summary>
        /// Lane screen payload of 21 bytes; byte 0 is overwritten with 21 just before sending, so
        /// callers fill bytes 1 to 20.
        /// </summary>
        public static byte[] laneDisplayInfo = new byte[21];
        public static Int16 idleBand = 0;

        /// <summary>
        /// The six bytes are copied into offsets 4 to 9 of the 12-byte MK4 idle and connect frames,
        /// which pick the band by address rather than by ID.
        /// </summary>
        public static byte[] peerAddress = new byte[6];
        public static Int16 totalPageCount = 0;

        /// <summary>
        /// Pending MK4 request: disconnect, connect to peerAddress, then send mk4CommandMessage. It
        /// is cleared after one attempt whatever the outcome.
        /// </summary>
        public static bool mk4Command = false;
        public static bool mk4DownloadCommand = false;
        /// <summary>
        /// Payload length counted in 4-byte words. The send code multiplies it by 4, so 5 means 20
        /// payload bytes after a 4-byte header.
        /// </summary>
        public static byte mk4MessageLength = 0;
        /// <summary>
        /// Payload for MK4 messages. In the connect path, byte 0 is overwritten with the
        /// transaction byte the dock returns.
        /// </summary>
        public static byte[] mk4CommandMessage = new byte[1000];

        public static Int16 highlightBand = 0;

        public static Int16 dataReadyBand = 0;

        public static Int16 downloadBandID = 0;

        /// <summary>
        /// Both paths are set by CheckForBandDownloadsLegacy from the band's legacy ID. The
        /// download step appends pages to the first and rewrites the two pointer bytes in the
        /// second.
        /// </summary>
        public static string downloadFilename = "";
        public static string downloadMetaFilename = "";

        /// <summary>
        /// Decremented once per connected pass. While it is above zero, the download branch is
        /// skipped, so a value of 3 holds downloads off for about three one-second passes.
        /// </summary>
        public static Int16 activeBandPauseDownloadCount = 0;
        /// <summary>
        /// P1 and P2 form the page pointer sent before each page request. P1 moves up by 32 per
        /// full page and wraps at 256 into P2, and P2 reaching P2max (64) marks the band finished.
        /// </summary>
        public static Int16 P1 = 0;
        public static Int16 P2 = 0;
        public static Int16 P2max = 0;
        /// <summary>
        /// 2 selects the single-band form of the bay command; any other non-zero value sends the
        /// default form.
        /// </summary>
        public static Int16 bayCommand = 0;
        /// <summary>
        /// Requested channels as single digits; CheckDownloadChannel fills them with the settings
        /// value divided by 10. If either is non-zero, the channel command is sent.
        /// </summary>
        public static Int16 requestedDownloadChannel = 0;
        public static Int16 requestedCommsChannel = 0;
        public static string requestedDockSerial = "";
        public static bool dockDFU = false;
        public static bool dockReset = false;
        public static bool dockScanReset = false;
        public static bool dockConnected = false;
        public static bool mk4PeerDisconnect = false;
        /// <summary>
        /// Only the low byte is sent, as byte 2 of every status request; 70 goes out as 0x46.
        /// </summary>
        public static int dutySetting = 70;
        /// <summary>
        /// Sent as byte 1 of the status request, for MK4 docks only.
        /// </summary>
        public static byte pwmSetting = 1;

        /// <summary>
        /// The MK3 band picked by the last download check. The next check keeps it in preference to
        /// other data-ready bands while it is still docked in mode 3.
        /// </summary>
        public static Int16 currentDownloadingBand = 0;
        /// Legacy ID of the band being downloaded right now
        public static string downloadLegacyID { get; internal set; } = "";
        /// <summary>
        /// rfChannel and dockDownloadChannel are compared with the settings by
        /// CheckDownloadChannel, and a zero value never causes a channel change. InitialiseSettings
        /// zeroes them when a dock is found.
        /// </summary>
        public static byte bayState = 0;
        public static Int16 dockDownloadChannel = 0;
        public static Int16 rfChannel = 0;

        /// <summary>
        /// Read timeouts in milliseconds. ReadByte only stops, unless given a byte count, when a
        /// read times out, so every plain exchange takes at least this long after the last byte
        /// arrives.
        /// </summary>
        public static int readTimeOut = 100;
        public static int readTimeOutConnection = 5000;
        public static int readTimeOutDownloadMK3 = 200;
        public static int readTimeOutDownloadMK4 = 500;

        /// <summary>
        /// Counters for the download success figure. Every 10 page attempts the percentage is
        /// recomputed and both counters restart, so the published value changes in steps of 10.
        /// </summary>
        static int downloadCount = 0;
        static int downloadSuccessCount = 0;
        public static int downloadSuccessPercent = 100;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Set from AppPaths.Root when ComPortThread starts; they hold "unknown" until then.
        /// </summary>
        public static string downloadPath = "unknown";
        public static string uploadPath = "unknown";
        /// <summary>
        /// Band list parsed from the last successful status reply. It is replaced on every poll and
        /// left unchanged when the reply fails or cannot be parsed.
        /// </summary>
        public static List<BandData> BSD = new List<BandData>();

        // Heartbeat watchdog: set at the very top of the loop (before any work that can itself stall).
        // Between messages the thread only waits in WaitOne(1000), so a stale heartbeat means it has stopped responding.
        static DateTime loopHeartbeat = DateTime.MinValue;
        // Set the instant we close the port for a stale heartbeat;
        // non-zero while we are waiting to see whether the thread recovers or must be restarted.
        static DateTime freedAt = DateTime.MinValue;
        /// <summary>
        /// StuckAfter is how long the heartbeat may go unrefreshed before the port is closed.
        /// RestartAfter is measured from that close, so the app restarts at the earliest about 2
        /// minutes 45 seconds after the loop last ran.
        /// </summary>
        public static readonly TimeSpan StuckAfter = TimeSpan.FromSeconds(45);
        public static readonly TimeSpan RestartAfter = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Keeps Application.Restart to a single call even though the Restart step is returned on
        /// every later check.
        /// </summary>
        static bool restartRequested;

        public enum WatchdogStep { None, FreeThread, Recovered, Restart }
        // Pure decision: given the last heartbeat, whether the thread is already freed and
        // the clock, what should the watchdog do now?
        public static WatchdogStep WatchdogDecide(DateTime heartbeat, DateTime freedAt, DateTime now)
        {
            if (heartbeat == DateTime.MinValue) return WatchdogStep.None; // thread hasn't started its loop
            if (freedAt != DateTime.MinValue)
            {
                // Any loop pass after the free refreshes the heartbeat past freedAt, so a single
                // pass counts as recovery.
                if (heartbeat > freedAt) return WatchdogStep.Recovered; // the thread is running again
                if (now - freedAt >= RestartAfter) return WatchdogStep.Restart; // stuck for too long
                return WatchdogStep.None;
            }
            if (now - heartbeat >= StuckAfter) return WatchdogStep.FreeThread;
            return WatchdogStep.None;
        }

        /// <summary>
        /// All errors are caught and logged, so a failure here never reaches the caller. It uses
        /// UtcNow, the same clock the loop writes the heartbeat with.
        /// </summary>
        public static void Watchdog()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                switch (WatchdogDecide(loopHeartbeat, freedAt, now))
                {
                    case WatchdogStep.FreeThread:
                        // Recorded before closing, so the restart timer and the recovery test both
                        // measure from this moment.
                        freedAt = now;
                        log.Warn("The dock thread has been stuck for " + (int)(now - loopHeartbeat).TotalSeconds +
                            " s (the tower probably dropped off USB): closing the port so it searches for the tower again");
                        portOpen = false; // makes ComPortThread re-run the port search
                        // Disposal runs on a worker with a 2-second wait, so this call returns
                        // even if the dock thread is blocked inside a read on the port.
                        ClosePortQuietly(Port);
                        ComPort.ForgetTower();
                        MainForm.RequestUpdateDockImage(0);
                        MainForm.RequestUpdatePowerImage(2);
                        break;
                    case WatchdogStep.Recovered:
                        log.Info("The dock thread is running again");
                        freedAt = DateTime.MinValue;
                        break;
                    case WatchdogStep.Restart:
                        if (!restartRequested)
                        {
                            restartRequested = true;
                            log.Warn("The dock thread is still stuck " + (int)RestartAfter.TotalMinutes + " minutes after closing its port: restarting the app");
                            // Reached once per process, because restartRequested is never set back
                            // to false.
                            Application.Restart(); 
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                log.Info("Dock watchdog error " + e.Message);
            }
        }

        /// <summary>
        /// Is this port used by one of the card readers? Any port a card reader is (currently)
        /// on is never probed for the dock.
        /// </summary>
        private static bool IsCardReaderPort(string port)
        {
            ISystemPlatform platform = PlatformServices.System;
            Properties.Settings settings = Properties.Settings.Default;
            foreach (var reader in new[]
            {
                (Enabled: settings.useComPort, Type: settings.comPortReader, Port: ReaderComPort.ReaderOneCurrentPort, Open: ReaderComPort.portOpen),
                (Enabled: settings.useComPortTwo, Type: settings.comPortReaderTwo, Port: ReaderComPortTwo.ReaderTwoCurrentPort, Open: ReaderComPortTwo.portOpen)
            })
            {
                if (!reader.Enabled) continue;
                string readerPort = reader.Type == "Voyager 1400g"
                    ? (reader.Open ? reader.Port : null) // not open yet: its port is unknown, so it can't be excluded here
                    : reader.Type;
                if (!string.IsNullOrEmpty(readerPort) && readerPort != "None" && string.Equals(platform.PortDevice(readerPort), port, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs until ComPortReset is set, pausing up to one second between passes. A pass either
        /// searches for the dock, when the port is closed, or does exactly one unit of dock work.
        /// Any exception inside a pass closes the port and forgets the tower, and the following
        /// pass starts a new search.
        /// </summary>
        public static void ComPortThread()
        {
            downloadPath = AppPaths.Root + "/Download";
            uploadPath = AppPaths.Root + "/Upload";

            // 64 is the P2 value that marks a band's download finished, both here and in the meta
            // files.
            P2max = 64;

            int msDelay;

            do
            {
                msDelay = 1000;
                loopHeartbeat = DateTime.UtcNow; // watchdog: top of the loop, before anything else that can stall

                // While MainForm.HIDAttachedState is true, a pass only refreshes the heartbeat, so
                // the watchdog still sees the loop as alive.
                if (MainForm.HIDAttachedState == false)
                {
                    try
                    {
                        if (portOpen == false)
                        {
                            // port has been closed from last error

                            // Get a list of serial port names.

                            string[] ports = PlatformServices.System.GetPortNames();
                            // Ports are probed in the order returned. Once one opens, the
                            // remaining ports in this pass are only logged, so at most one dock is
                            // found per pass.
                            if (ports.Length != 0)
                            {
                                foreach (var port in ports)
                                {
                                    // Never probe the card readers' ports for the dock
                                    if (IsCardReaderPort(port))
                                    {
                                        log.Debug("Card reader port, so don't try port : " + port);
                                        continue;
                                    }
                                    // Checked inside the loop because OpenPort sets portOpen as
                                    // soon as a dock answers.
                                    if (portOpen == false)
                                    {
                                        log.Info("Trying port : " + port.ToString());
                                        OpenPort(port.ToString());
                                    }
                                    else
                                    {
                                        log.Info("Connected so don't try port : " + port.ToString());
                                    }

                                }
                            }
                            else
                            {
                                log.Info("No com ports available");
                            }
                        }
                        else
                        {
                            //-------------------------------- begin access to dock -------------------------


                            if (activeBandPauseDownloadCount > 0)
                            {
                                activeBandPauseDownloadCount = (short)(activeBandPauseDownloadCount - 1);
                            }

                            // Should we send user data to lane screens
                            if (sendUserData == true)
                            {
                                // First branch of an else-if chain: only the first pending
                                // request, in this order, is served per pass, and the rest wait
                                // for later passes. Band status is polled only when no request is
                                // pending.
                                log.Info("User data command trigger");
                                // A two-byte trigger is sent and its reply awaited (and ignored)
                                // before the full lane frame goes out. Because every send first
                                // clears stale input, the two replies cannot mix.
                                SendMessageToDockWaitForResponce(new byte[] { 21, 0 }, 0);

                                log.Info("User data command message");
                                laneDisplayInfo[0] = 21;
                                string rxByteString = BitConverter.ToString(SendMessageToDockWaitForResponce(laneDisplayInfo, 0), 0);
                                log.Info("Lane data responce : " + rxByteString);
                                // Cleared after one attempt whether or not the dock answered, so
                                // lane data is not resent without a new request.
                                sendUserData = false;
                            }

                            // Should we try and communicate with a band

                            // Are we activating a wristband
                            else if (activateBand != 0)
                            {
                                if (activateBand == 255)
                                {
                                    log.Info("Activate band clear command");
                                    SendMessageToDockNoResponce(new byte[] { 97, 0, 13 });

                                }
                                else
                                {
                                    log.Info("Activate band : " + activateBand.ToString());
                                    // One byte carries the band ID; on little-endian hardware
                                    // BitConverter's first byte is the low byte, so IDs are sent
                                    // modulo 256.
                                    SendMessageToDockNoResponce(new byte[] { 97, BitConverter.GetBytes(activateBand)[0], 13 });
                                }

                                activateBand = 0;
                            }

                            // Are we asking for band to go to idle state (clear LCD, LEDs etc.)
                            else if (idleBand != 0)
                            {
                                log.Info(string.Format("TYPE{0} Idle band : {1}", dockType, idleBand.ToString()));
                                if (dockType == 4)
                                {
                                    // The MK4 idle frame is preceded by an extension message of
                                    // length 2, then sent as 4 command bytes, the 6-byte peer
                                    // address and two zero bytes. The idleBand value itself is not
                                    // in the frame.
                                    MK4MessageExtension(2);
                                    var opencmd = new byte[12];
                                    Buffer.BlockCopy(new byte[] { 0x69, 0x0, 0, 0 }, 0, opencmd, 0, 4);
                                    Buffer.BlockCopy(peerAddress, 0, opencmd, 4, 6); ;
                                    SendMessageToDockNoResponce(opencmd);
                                }
                                else
                                {
                                    // `i` = idle command
                                    SendMessageToDockNoResponce(new byte[] { 105, BitConverter.GetBytes(idleBand)[0], 13 });
                                }

                                // Cleared with no reply awaited. A write error has already gone
                                // through DockLost, which closes the port.
                                idleBand = 0;
                            }

                            // Are we asking for band to go into its main data ready state
                            else if (dataReadyBand != 0)
                            {
                                log.Info("Data ready band : " + dataReadyBand.ToString());

                                // Fire-and-forget, like the other single-byte band commands; only
                                // the low byte of the ID is sent.
                                SendMessageToDockNoResponce(new byte[] { 100, BitConverter.GetBytes(dataReadyBand)[0], 13 });

                                dataReadyBand = 0;
                            }

                            // Are we downloading a wristband?
                            else if ((downloadBandID != 0) & (activeBandPauseDownloadCount == 0))
                            {

                                log.Info(string.Format("Download band {0} (P1={1} P2={2})", downloadBandID.ToString(), P1, P2));


                                byte[] data = new byte[2];

                                byte[] msgPage = { 0x31, BitConverter.GetBytes(P1)[0] };
                                log.Info("P1 = " + P1.ToString());
                                byte[] rxP1 = SendMessageToDockWaitForResponce(msgPage, 0);

                                byte[] msgPage2 = { 0x32, BitConverter.GetBytes(P2)[0] };
                                log.Info("P2 = " + P2.ToString());
                                byte[] rxP2 = SendMessageToDockWaitForResponce(msgPage2, 0);

                                // The page arrives in chunks and ReadByte stops only on a read
                                // timeout, so a gap longer than this in the middle of a page would
                                // cut the page short and fail the size check.
                                Port.ReadTimeout = readTimeOutDownloadMK3;


                                byte[] msg = { 0x44, BitConverter.GetBytes(downloadBandID)[0], 0x1 };
                                byte[] rx = new byte[8192];
                                rx = SendMessageToDockWaitForResponce(msg, 0);
                                // A reply of any other length writes nothing and leaves P1/P2
                                // unchanged, so the same page is asked for the next time this band
                                // is selected.
                                if (rx.Length == 8192)
                                {
                                    // Success
                                    downloadSuccessCount++;

                                    //Check for end of data, 0xFF on first 3 bytes
                                    if (((rx[0] == 0xFF) & (rx[1] == 0xFF) & (rx[2] == 0xFF)))
                                    {
                                        log.Info(string.Format("End of data download reached P1={0}, P2={1}", P1, P2));
                                        log.Info("Set P2 = P2max to stop downloading");

                                        data[0] = BitConverter.GetBytes(P1)[0];
                                        data[1] = BitConverter.GetBytes(P2max)[0];
                                        CommonFunctions.OverwriteData(downloadMetaFilename, data);
                                    }
                                    else
                                    {
                                        // Update the P1/P2 pointers, 32 chars at a time
                                        P1 = (short)(P1 + 32);

                                        // Eight full pages move P2 on by one: P1 goes 0, 32, …
                                        // 224, then 256 resets it to 0. For example, P1 = 224 and
                                        // P2 = 3 become P1 = 0 and P2 = 4. So P2 reaches 64 after
                                        // 512 full pages.
                                        if (P1 == 256)
                                        {
                                            // overflow
                                            P1 = 0;
                                            P2 = (short)(P2 + 1);
                                        }

                                        data[0] = BitConverter.GetBytes(P1)[0];
                                        data[1] = BitConverter.GetBytes(P2)[0];
                                        log.Info("Data is the correct size = 8192bytes");
                                        // The page is appended before the pointer is saved. The
                                        // meta file is what CheckForBandDownloadsLegacy reads to
                                        // resume, so it must describe the data already in the .bin
                                        // file.
                                        CommonFunctions.AppendData(downloadFilename, rx);

                                        CommonFunctions.OverwriteData(downloadMetaFilename, data);
                                    }
                                }

                                // Record whether this download try returned a full page; a band that keeps
                                // returning no data gets set aside rather than asked for forever.
                                if (StuckDownloads.Record(downloadLegacyID, downloadBandID, rx.Length == (8192)))
                                    ComPort.currentDownloadingBand = 0; // resume normal matching of whatever is docked now

                                // See how many attempts without data have actually failed
                                downloadCount++;
                                // Example: 7 full pages out of 10 attempts gives 70. The value
                                // starts at 100 and holds between windows.
                                if (downloadCount == 10)
                                {
                                    downloadSuccessPercent = 10 * downloadSuccessCount;
                                    downloadCount = 0;
                                    downloadSuccessCount = 0;
                                }
                                log.Debug("Download success % = " + downloadSuccessPercent.ToString());


                                // Restored after every attempt, success or not, so later status
                                // polls use the short timeout again.
                                Port.ReadTimeout = readTimeOut;

                                // Cleared after one page, so each page needs a new selection pass.
                                // This makes band status polls alternate with page requests.
                                downloadBandID = 0;
                            }

                            // Should we highlight a band 
                            else if (highlightBand != 0)
                            {
                                // The requested value is replaced with what
                                // ParseBandStatus.GetBandID returns for it, and that result's low
                                // byte is sent.
                                highlightBand = ParseBandStatus.GetBandID(highlightBand);
                                log.Info("Highlight band : " + highlightBand.ToString());

                                // `h` = highlight command
                                SendMessageToDockNoResponce(new byte[] { 104, BitConverter.GetBytes(highlightBand)[0], 13 });

                                highlightBand = 0;
                            }

                            // Should we change the comms or download channel?
                            else if ((requestedDownloadChannel != 0) | (requestedCommsChannel != 0))
                            {
                                log.Info("Channel command : " + requestedDownloadChannel.ToString() + " : " + requestedCommsChannel.ToString());

                                // Adding 0x30 turns a channel digit into its ASCII character:
                                // download 3 and comms 7 go out as 0x33 0x37. A zero request is
                                // sent as the character '0'.
                                byte[] msg = { 0x43, BitConverter.GetBytes(requestedDownloadChannel + 0x30)[0], BitConverter.GetBytes(requestedCommsChannel + 0x30)[0], 13 };
                                log.Info(System.Text.Encoding.Default.GetString(msg));
                                SendMessageToDockNoResponce(msg);

                                // Both are cleared after one send with no reply awaited.
                                // CheckDownloadChannel raises them again on a later pass if the
                                // dock still reports different channels.
                                requestedDownloadChannel = 0;
                                requestedCommsChannel = 0;
                            }
                            // Should we change the channel allocation to one band or both bands?
                            else if (bayCommand != 0)
                            {
                                log.Info("Bay command : " + bayCommand.ToString());


                                // Byte 1 defaults to 0x30 and becomes 0x31 only when bayCommand is
                                // 2; the last two bytes stay zero.
                                byte[] msg = { 0x42, 0x30, 0x0, 0x0 };

                                // Command byte 2 = 1 for single band
                                if (bayCommand == 2)
                                {
                                    msg[1] = 0x31;
                                }
                                SendMessageToDockNoResponce(msg);
                                bayCommand = 0;
                            }

                            // DFU bootloader request
                            else if (dockDFU == true)
                            {
                                log.Info("Trigger dock DFU bootloader");
                                // Fixed four-byte command. The flag is cleared after the write
                                // attempt, so a write that fails is not retried.
                                SendMessageToDockNoResponce(new byte[] { 100, 0x64, 0, 0 });
                                dockDFU = false;
                            }
                            // Dock reset request
                            else if (dockReset == true)
                            {
                                log.Info("Trigger dock reset");
                                // Same pattern as the DFU request: one write with no reply, then
                                // the flag is cleared.
                                SendMessageToDockNoResponce(new byte[] { 100, 0x72, 0, 0 });
                                dockReset = false;
                            }

                            // Dock scan start
                            else if (dockScanReset == true)
                            {
                                log.Info("Trigger dock scan start");
                                // One write with no reply; the flag is cleared straight
                                // afterwards.
                                SendMessageToDockNoResponce(new byte[] { 115, 0x72, 0, 0 });
                                dockScanReset = false;
                            }

                            // Dock serial set
                            else if (requestedDockSerial != "" & requestedDockSerial != null)
                            {
                                log.Info("Dock set serial command : " + requestedDockSerial);

                                // The serial must have at least four characters; only the first
                                // four ASCII bytes go into the frame, between a three-byte prefix
                                // and a closing 13.
                                byte[] charSerial = System.Text.Encoding.ASCII.GetBytes(requestedDockSerial);
                                byte[] msg = new byte[] { 115, 101, 116, charSerial[0], charSerial[1], charSerial[2], charSerial[3], 13 };

                                log.Info(System.Text.Encoding.Default.GetString(msg));
                                SendMessageToDockNoResponce(msg);
                                requestedDockSerial = "";
                            }

                            else if (mk4PeerDisconnect == true)
                            {
                                // Fire-and-forget disconnect frame; the MK4 connect path below
                                // sends the same frame before connecting.
                                SendMessageToDockNoResponce(new byte[] { 0x44, 0x49, 0x53, 0 });
                                mk4PeerDisconnect = false;
                            }

                            // Have we stopped communicating with a peer and need reconnection
                            else if (mk4Command == true)
                            {
                                // Any open peer link is dropped first, then the loop pauses up to
                                // one second, or less if ComPortReset is set, before connecting.
                                SendMessageToDockNoResponce(new byte[] { 0x44, 0x49, 0x53, 0 });
                                ComPortReset.WaitOne(1000);

                                // The connect reply can take seconds, so the 5 s timeout is used.
                                // Asking for 2 bytes lets ReadByte return as soon as both arrive
                                // instead of waiting out the timeout.
                                Port.ReadTimeout = readTimeOutConnection;
                                log.Info("Connect message for multipart MK4 peer : " + BitConverter.ToString(peerAddress, 0, 6));
                                MK4MessageExtension(2);

                                byte[] opencmd = new byte[12];
                                byte[] msgCON = { 0x43, 0x4f, 0x4E, 0 };
                                byte[] rcv = new byte[2];
                                byte currentXID = 0;
                                Buffer.BlockCopy(msgCON, 0, opencmd, 0, 4);
                                Buffer.BlockCopy(peerAddress, 0, opencmd, 4, 6);

                                string stringByteValue = BitConverter.ToString(opencmd, 0, 12);
                                log.Info(stringByteValue);

                                // Reply byte 0 reports the connection result and byte 1 is the
                                // transaction byte, which is placed in byte 0 of the payload
                                // before sending.
                                rcv = SendMessageToDockWaitForResponce(opencmd, 2);
                                log.Info("Connection response : " + BitConverter.ToString(rcv));

                                Port.ReadTimeout = readTimeOut;

                                if (rcv != null && rcv.Length != 0)
                                {
                                    if (rcv[0] == 0x31) // Open peer success command send message
                                    {
                                        log.Info("Connection success");
                                        currentXID = rcv[1];

                                        MK4MessageExtension(mk4MessageLength);

                                        // Example: mk4MessageLength 5 gives 20 payload bytes and a
                                        // 24-byte frame. The header's byte 2 carries the word
                                        // count.
                                        var length = System.Convert.ToInt16(mk4MessageLength) * 4;
                                        log.Info("Length = " + length.ToString());
                                        log.Info("***TEST*** = " + (mk4CommandMessage[1]).ToString());
                                        byte[] msgSwim = { 0x50, 0x4D, mk4MessageLength, 0x00 };
                                        byte[] txBuffer = new byte[length + 4];
                                        mk4CommandMessage[0] = currentXID;
                                        Buffer.BlockCopy(msgSwim, 0, txBuffer, 0, 4);
                                        Buffer.BlockCopy(mk4CommandMessage, 0, txBuffer, 4, length);
                                        log.Info(System.Text.Encoding.Default.GetString(txBuffer));
                                        byte[] rx = new byte[2];
                                        // Reply byte 0 equal to 0x01 sets
                                        // SwipeReceived.activationCheck; any other first byte, or
                                        // no reply, sets activationCheckAbort.
                                        rx = SendMessageToDockWaitForResponce(txBuffer, 0);
                                        log.Info("Message response : " + BitConverter.ToString(rx));
                                        if (rx.Length != 0 && rx[0] == 0x01)
                                        {
                                            log.Info("Message transmission success");
                                            SwipeReceived.activationCheck = true;
                                        }
                                        else
                                        {
                                            log.Info("Message transmission failed");
                                            SwipeReceived.activationCheckAbort = true;
                                        }
                                        Port.ReadTimeout = readTimeOut;
                                    }
                                    else
                                    {
                                        log.Info("Connection attempt failed wrong responce");
                                        SwipeReceived.activationCheckAbort = true;
                                    }
                                }
                                else
                                {
                                    log.Info("Connection attempt failed no responce");
                                    SwipeReceived.activationCheckAbort = true;
                                }

                                // Cleared on every outcome, so a failed connection needs a new
                                // request; the abort flags are how the failure is reported back.
                                mk4Command = false;
                            }

                            // MK4->MK4 download command
                            else if (mk4DownloadCommand == true)
                            {
                                // The extension message announces the word count, then one frame
                                // is sent: a 4-byte header whose byte 2 is the payload size in
                                // bytes, followed by the payload. The byte cast holds values only
                                // up to 255, so mk4MessageLength must be 63 or less.
                                MK4MessageExtension(mk4MessageLength);
                                byte len = (byte)(mk4MessageLength * 4);
                                byte[] msgSwim = { 0x50, 0x4D, len, 0x00 };
                                byte[] txBuffer = new byte[len + 4];
                                Buffer.BlockCopy(msgSwim, 0, txBuffer, 0, 4);
                                Buffer.BlockCopy(mk4CommandMessage, 0, txBuffer, 4, len);
                                byte[] b = new byte[2];
                                // The reply is only logged, and no success flag is set on this
                                // path.
                                b = SendMessageToDockWaitForResponce(txBuffer, 0);
                                log.Info("Message response : " + BitConverter.ToString(b));

                                Port.ReadTimeout = readTimeOut;
                                mk4DownloadCommand = false;
                            }

                        else
                        {
                            // Idle pass: the status poll refreshes BSD, which the download and
                            // file checks below then read. MK4 hands the first mode-4 band to
                            // DownloadManager. Every other dock type runs the legacy download
                            // selection, and only type 3 also checks channels. Finished downloads
                            // are checked for both.
                            LogLevels.Trace(log, "Band Status command");
                            BandStatus();

                            // For MK4 docks, check for bands to download
                            if (dockType == 4)
                            {
                                CheckForBandDownloads();
                            }
                            // For MK3 docks, do some more specific checks on MK3 docks
                            else
                            {
                                if (dockType == 3)
                                {
                                    CheckDownloadChannel();
                                }

                                CheckForBandDownloadsLegacy();

                                if (DockBays.baysOn)
                                {
                                    // Mark every band reported data-ready (mode 3)
                                    StuckDownloads.DataReadyBands(DataReadyLegacyIDs());
                                }

                                // Forget a band that stepped away partway through registering
                                ClearOldPendingActivations();
                            }

                            // For both MK3 and MK4 docks, check for finished downloads
                            CheckForFinishedDownload();

                        }

                            //-------------------------------- end access to dock -------------------------
                        }
                    } // end of the block of the main if.
                    catch (Exception exception)
                    {
                        // There has been a problem talking on the port, assume the dock has been removed and search again.

                        log.Info("**TEST** Error with COM port." + Environment.NewLine + exception.Message);
                        // Close off port as this counts as a disconnect
                        // Thread may be blocked reading inside Port.Read;
                        // ClosePort cannot interrupt it and would hang.
                        ClosePortQuietly(Port);
                        // These steps match DockLost: the port is disposed on a worker so a
                        // blocked read cannot hang this pass, and the cleared flag makes the next
                        // pass search for the dock.
                        portOpen = false;


                        // Clear band details, which resets the portal & LEDs on each lane
                        ComPort.ForgetTower();

                        // Update the UI
                        MainForm.RequestUpdateDockImage(0);
                        // Power image 2 shows the greyed circle and dock image 0 shows no dock,
                        // the same states DockLost sets.
                        MainForm.RequestUpdatePowerImage(2); // GREYED CIRCLE
                    }
                }
            } while (ComPortReset.WaitOne(msDelay) == false);

            //Reset has been triggered, Close the Com Port

            if (portOpen == true)
            {
                ClosePort();
            }

            log.Info("Closing thread");
        }

        /// <summary>
        /// Opens a SerialPort on the given port and checks whether a dock answers on it;
        /// the port is closed again when no valid dock is found.
        /// </summary>
        public static void OpenPort(string portName)
        {
            try
            {
                // A new SerialPort is built for each probe, so Port always refers to the last port
                // tried.
                Port = new SerialPort(portName);

                Port.BaudRate = 500000;
                Port.DataBits = 8;
                Port.Parity = Parity.None;
                Port.StopBits = StopBits.One;
                Port.Handshake = Handshake.None;
                Port.DtrEnable = true; // Enable the Data Terminal Ready pin
                Port.NewLine = System.Environment.NewLine;
                // ReceivedBytesThreshold only affects the DataReceived event; ReadByte reads
                // directly and does not depend on it.
                Port.ReceivedBytesThreshold = 1024; // Set the threshold to 1KB for received data
                Port.ReadTimeout = readTimeOut;
                Port.WriteTimeout = 2000;
                Port.ReadBufferSize = 262114; //16x the download count
                // Opening can throw if the port is busy or missing. The catch below disposes it
                // and leaves portOpen false, so the search goes on to the next port.
                Port.Open();
                log.Info("Serial port open");

                // Check for dock
                bool dockState = CheckForDock();

                if (dockState == true)
                {
                    portOpen = true;
                    dockPort = portName;
                    // Clears every pending request and the page pointer, so nothing queued before
                    // the search is sent to the newly found dock.
                    InitialiseSettings();
                }
                else
                {
                    ClosePortQuietly(Port);
                    portOpen = false;
                }
            }
            catch (Exception exception)
            {
                // There has been a problem trying to open the port, or doing stuff with it.

                log.Info("Error accessing port." + Environment.NewLine + exception.Message);
                ClosePortQuietly(Port);
                portOpen = false;
            }
        }

        /// <summary>
        /// Checks whether a wristband dock is connected
        /// </summary>
        public static bool CheckForDock()
        {
            // The probe reply is read until a read times out, using readTimeOut, and must equal
            // the expected text exactly, so any extra byte or trailing newline rejects the port.
            // Port errors are not caught here; they reach OpenPort's catch.
            bool result = false;

            // Clears leftover input so only the reply to this probe is compared.
            Port.DiscardInBuffer();
            byte[] cmd = { 0x49, 0x4D, 0x33, 0x00 };
            Port.Write(cmd, 0, 4);
            byte[] rxBytes = ReadByte(0);

            string str = System.Text.Encoding.Default.GetString(rxBytes);
            log.Info("Response " + str);
            if (str.Equals("SWIM01"))
            {
                result = true;
                log.Info("Valid dock MK3");
                dockType = 3;
                MainForm.RequestUpdateDockImage(2);
            }
            else if (str.Equals("SWIM03"))
            {
                result = true;
                log.Info("Valid dock MK4");
                dockType = 4;
                // MK4 detection also records the dock generation in the application settings.
                Properties.Settings.Default.dockLegacyMode = "MK4";
                MainForm.RequestUpdateDockImage(2);
            }
            else
            {
                result = false;
                log.Info("Not valid dock");
            }

            return (result);
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        public static void ClosePort()
        {
            // Does nothing when portOpen is already false.
            if (portOpen == true)
            {
                try
                {
                    ClosePortQuietly(Port);
                    portOpen = false;
                    log.Info("Serial port closed");
                }
                catch (Exception exception)
                {
                    // There has been a problem closing the port

                    log.Info("Error closing port." + Environment.NewLine + exception.Message);
                    portOpen = false;
                    MainForm.RequestUpdateDockImage(0);
                }
            }
        }

        /// <summary>
        /// The request is four bytes: command, a mode byte (pwmSetting for MK4, fixed for other
        /// docks), the duty low byte and a zero. The reply is parsed according to dockType. Any
        /// other dock type leaves BSD unchanged, and so does a reply that fails to parse, which is
        /// only logged.
        /// </summary>
        public static void BandStatus()
        {
            // `S` status request: byte 3 = duty setting
            byte[] msg;

            if (dockType == 4)
            {
                msg = new byte[] { 0x53, pwmSetting, BitConverter.GetBytes(dutySetting)[0], 0 };
            }
            else
            {
                msg = new byte[] { 0x53, 0x42, BitConverter.GetBytes(dutySetting)[0], 0 };
            }

            Tuple<bool, byte[]> result = SendMessageToDock(msg, 0);

            if (result.Item1) //Success equeals true
            {
                try
                {
                    // Parse the returned message
                    if (dockType == 4)
                    {
                        log.Info("***MK4****");
                    }
                    if (dockType == 4) { BSD = ParseBandStatus.ParseBandData(result.Item2); }
                    if (dockType == 3) { BSD = ParseBandStatus.ParseBandDataLegacy(result.Item2); }
                }
                catch (Exception ex)
                {
                    log.Info("Error parsing band status " + ex);
                }
            }
            else
            {
                log.Info("COM SB command returned no data");
            }
        }

        /// <summary>
        /// Returns the reply bytes whatever the outcome: an empty array after a port error, or null
        /// when the port was not open, so callers must check before indexing.
        /// </summary>
        public static byte[] SendMessageToDockWaitForResponce(byte[] command, int returnAfterBytesRxd)
        {
            //Send a message to the dock and blocks until data responce is given
            Tuple<bool, byte[]> result = SendMessageToDock(command, returnAfterBytesRxd);
            if (result.Item1 == false)
            {
                log.Info("Command returned no data");
            }

            return result.Item2;
        }

        /// <summary>
        /// Writes and returns without reading or clearing input. Any reply stays buffered until the
        /// next SendMessageToDock clears it before writing.
        /// </summary>
        public static void SendMessageToDockNoResponce(byte[] message)
        {
            // Send message to dock but no responce required

            try
            {
                if (portOpen)
                {
                    //Write port data
                    LogLevels.Trace(log, "COM TX length : " + message.Length);
                    Port.Write(message, 0, message.Length);
                }
                else
                {
                    log.Info("COM port not open");
                }
            }
            catch (Exception exception)
            {
                // There has been a problem talking on the port, assume the port has been closed and search again.
                DockLost(exception);
            }
        }

        /// <summary>
        /// Clears stale input so the bytes read belong to this command, writes it, then collects
        /// the reply through ReadByte. The flag is true only when at least one byte came back. Port
        /// errors run DockLost and yield an empty array.
        /// </summary>
        public static Tuple<bool, byte[]> SendMessageToDock(byte[] message, int returnAfterBytesRxd)
        {
            // Send message to dock and return responce

            bool responce = false;
            byte[] bytes = null;

            Port.DiscardInBuffer();

            // Two millisecond readings bracket the exchange; their difference is only logged.
            Int64 millisecondsTimer1 = DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;
            Int64 millisecondsTimer2 = 0;

            try
            {
                if (portOpen)
                {
                    LogLevels.Trace(log, "COM TX length : " + message.Length);
                    //Write port data
                    Port.Write(message, 0, message.Length);
                    bytes = ReadByte(returnAfterBytesRxd);
                    millisecondsTimer2 = DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;

                    LogLevels.Trace(log, "COM RX length : " + bytes.Length + " Time mS = " + (millisecondsTimer2 - millisecondsTimer1));

                    if (bytes.Length != 0) responce = true;

                }
                else
                {
                    log.Info("COM port not open");
                }
            }
            catch (Exception exception)
            {
                // There has been a problem talking on the port, assume the port has been closed and search again.
                DockLost(exception);
                // Return an empty (0-length) responce rather than null, so callers can treat it as the failure case.
                bytes = new byte[0];
            }
            return new Tuple<bool, byte[]>(responce, bytes);
        }

        /// <summary>
        /// Shared failure path for both send methods. It disposes the port on a worker, clears
        /// portOpen so the loop searches again, forgets the tower's bands and greys the dock and
        /// power images.
        /// </summary>
        private static void DockLost(Exception exception)
        {
            log.Info("Error with serial port, treating the dock as unplugged and searching again" + Environment.NewLine + exception.Message);

            // Thread may be blocked reading inside Port.Read; ClosePort
            // cannot interrupt it and would hang.
            ClosePortQuietly(Port);
            portOpen = false;

            // Clear band details, which resets the portal & LEDs on each lane
            ComPort.ForgetTower();

            // Update the UI
            MainForm.RequestUpdateDockImage(0);
            MainForm.RequestUpdatePowerImage(2); // GREYED CIRCLE
        }


        /// <summary>
        /// Forgets everything about the tower's wristbands and clears any band activation in
        /// progress. Called when the tower is lost or the dock thread has had to give up on the port.
        /// </summary>
        static void ForgetTower()
        {
            // Clears the band list and download selection so nothing left over from the lost tower
            // is downloaded once a dock is found again.
            ParseBandStatus.ClearBands();
            ComPort.currentDownloadingBand = 0;
            ComPort.downloadBandID = 0;
            ComPort.activateBand = 0;
            // A pending activation is marked failed in the database. A database error is only
            // logged, so the activation fields below are still reset. Unlike the timeout path,
            // nothing is sent to the tower here.
            if (SwipeReceived.bandIDToActivate != 0)
            {
                string legacyId = CommonFunctions.GenerateLegacyID(SwipeReceived.bandIDToActivateSerial, (short)SwipeReceived.bandIDToActivate);
                log.Info("Reset band activation (tower lost) : " + legacyId);
                try { DatabaseQueries.UpdateSwipeText("Band Activation Failed", legacyId); }
                catch (Exception ex) { log.Info("Couldn't update the swipe text: " + ex.Message); }
                SwipeReceived.bandActivateAttemptCount = 0;
                SwipeReceived.bandIDToActivate = 0;
                SwipeReceived.bandIDToActivateSerial = 0;
            }
        }

        /// <summary>
        /// Discards unsent output and disposes the port on a worker thread, swallowing any error
        /// from either step. It waits at most 2 s; a disposal still running after that carries on
        /// in the background while the caller continues.
        /// </summary>
        static void ClosePortQuietly(SerialPort port)
        {
            if (port == null) return;
            var closingTask = Task.Run(() =>
            {
                try
                {
                    if (port.IsOpen) port.DiscardOutBuffer();
                }
                catch (Exception)
                {
                }
                try
                {
                    port.Dispose();
                }
                catch (Exception)
                {
                }
            });
            if (!closingTask.Wait(2000))
                log.Info("The dock port is still closing after 2 s, carrying on");
        }

        /// <summary>
        /// Reads into an 8192-byte scratch buffer. With a positive count, each read asks only for
        /// the bytes still missing and the method returns as soon as that many have arrived. With
        /// 0, it keeps reading until a read times out, for example ending 200 ms after the last
        /// chunk of a page during an MK3 download. Exceptions other than a timeout propagate to the
        /// caller.
        /// </summary>
        public static byte[] ReadByte(int returnAfterBytesRxd)
        {
            var memory = new System.Collections.Generic.List<byte>();
            var tempBuf = new byte[8192];
            bool timedOut = false;
            while (!timedOut)
            {
                try
                {
                    int toRead = tempBuf.Length;
                    if (returnAfterBytesRxd > 0)
                    {
                        // Example: a target of 2 asks for 2 bytes; if only 1 arrives, the next
                        // read asks for 1, so no bytes beyond the target are taken.
                        toRead = Math.Min(toRead, returnAfterBytesRxd - memory.Count);
                    }
                    int bytesRead = Port.Read(tempBuf, 0, toRead);
                    for (int i = 0; i < bytesRead; i++) memory.Add(tempBuf[i]);

                    // Exit once we've gathered the required number of bytes
                    if (returnAfterBytesRxd > 0 && memory.Count >= returnAfterBytesRxd)
                        break;
                }
                catch (System.TimeoutException)
                {
                    timedOut = true;
                }
            }

            var buffer = memory.ToArray();
            // Input left after the target count is discarded, so it cannot be read as part of the
            // next reply.
            Port.DiscardInBuffer();
            return buffer;
        }

        /// <summary>
        /// Initialies the Dock Settings
        /// </summary>
        static void InitialiseSettings()
        {
            // Called only after CheckForDock succeeds. It zeroes the request fields, the page
            // pointer and the dock-reported channel state.
            mk4Command = false;
            mk4DownloadCommand = false;

            activateBand = 0;
            sendUserData = false;

            idleBand = 0;
            highlightBand = 0;
            bayCommand = 0;
            dataReadyBand = 0;
            downloadBandID = 0;

            P1 = 0;
            P2 = 0;

            requestedDownloadChannel = 0;
            requestedCommsChannel = 0;
            requestedDockSerial = "";

            bayState = 0;
            dockDownloadChannel = 0;
            rfChannel = 0;
        }

        /// <summary>
        /// Sent before each MK4 frame, with the length in the last byte; no reply is awaited.
        /// </summary>
        static void MK4MessageExtension(byte length)
        {
            log.Info("Message extender for MK4");
            SendMessageToDockNoResponce(new Byte[] { 0x78, 0x00, 0, length });
        }

        static void CheckDownloadChannel()
        {
            // A mismatch of either channel queues both channels from the settings, divided by 10
            // with integer division (35 becomes 3). A dock value of 0 never causes a change. The
            // request is sent on a later pass and repeats until the dock reports matching values.
            if ((windowsClubProject.Properties.Settings.Default.dockLegacyDownloadChannel != dockDownloadChannel) & (dockDownloadChannel != 0))
            {
                log.Info("DWN channel in GUI : " + windowsClubProject.Properties.Settings.Default.dockLegacyDownloadChannel.ToString());
                log.Info("Dock DWN channel : " + dockDownloadChannel.ToString());

                requestedCommsChannel = Convert.ToInt16(windowsClubProject.Properties.Settings.Default.dockLegacyCommsChannel / 10);
                requestedDownloadChannel = Convert.ToInt16(windowsClubProject.Properties.Settings.Default.dockLegacyDownloadChannel / 10);
            }

            if ((windowsClubProject.Properties.Settings.Default.dockLegacyCommsChannel != rfChannel) & (rfChannel != 0))
            {
                log.Info("COMMS channel in GUI : " + windowsClubProject.Properties.Settings.Default.dockLegacyCommsChannel.ToString());
                log.Info("Dock COMMS channel : " + rfChannel.ToString());


                requestedCommsChannel = Convert.ToInt16(windowsClubProject.Properties.Settings.Default.dockLegacyCommsChannel / 10);
                requestedDownloadChannel = Convert.ToInt16(windowsClubProject.Properties.Settings.Default.dockLegacyDownloadChannel / 10);
            }

        }

        /// <summary>
        /// Only the first band in mode 4 is handed to DownloadManager per pass; the others wait for
        /// later polls.
        /// </summary>
        private static void CheckForBandDownloads()
        {
            LogLevels.Trace(log, "Check for bands to download MK4...");

            for (int i = 0; i < BSD.Count; i++)
            {
                if (BSD[i].mode == 4)
                {
                    DownloadManager.BandToAttemptDownload(BSD[i].peerAddress, BSD[i].p2Count, BSD[i].bandID);
                    return; // Stop checking bands in this method
                }
            }
        }

        /// <summary>
        /// The legacy IDs of every docked MK3 band currently reporting data ready (mode 3)
        /// </summary>
        static HashSet<string> DataReadyLegacyIDs()
        {
            // Legacy IDs of mode-3 bands; the set drops any duplicate IDs.
            var ids = new HashSet<string>();
            foreach (windowsClubProject.BandData BD in BSD)
            {
                if (BD.mode == 3)
                    ids.Add(CommonFunctions.GenerateLegacyID(BD.serial, BD.bandID));
            }
            return ids;
        }

        /// <summary>
        /// Bands that are set aside are skipped. A mode-3 band matching currentDownloadingBand wins
        /// at once. Otherwise the last mode-3 band in the list is taken. Example: bands [ID 5 mode
        /// 3, ID 7 mode 0, ID 9 mode 3] with current 0 choose ID 9, but with current 5 they choose
        /// ID 5. With no candidate, current is cleared.
        /// </summary>
        private static void CheckForBandDownloadsLegacy()
        {
            if (currentDownloadingBand != 0) LogLevels.Trace(log, "Check if current downloading band is still connected...");
            LogLevels.Trace(log, "Check for bands to download...");
            int i = 0;
            Int16 update = -1;

            for (i = 0; i < BSD.Count; i++)
            {
                // Check current downloading band is in BSD.
                // Check if there's a data-ready band in BSD to replace current band (or if there's no current band)

                // A data-ready band that has been set aside after repeated downloads without data is skipped
                if (BSD[i].mode == 3 && StuckDownloads.IsSetAside(CommonFunctions.GenerateLegacyID(BSD[i].serial, BSD[i].bandID)))
                {
                    LogLevels.Trace(log, "Band " + BSD[i].bandID + " is set aside: no data in its last download tries");
                    continue;
                }

                if ((BSD[i].mode == 3) & (BSD[i].bandID == currentDownloadingBand))
                {

                    update = (Int16)i;
                    log.Info("Matched current downloading band " + update.ToString());

                    break;// go with current downloading
                }
                else
                {
                    if (BSD[i].mode == 3)
                    {

                        update = (Int16)i;
                    }
                }
            }

            if (update != -1)
            {


                currentDownloadingBand = BSD[update].bandID;

                log.Info(string.Format("Download band {0}", BSD[update].bandID));
                //Find the downloaded file path and name


                string downloadSessionLegacyID = CommonFunctions.GenerateLegacyID(BSD[update].serial, BSD[update].bandID);

                downloadFilename = downloadPath + "/" + downloadSessionLegacyID + ".bin";
                downloadMetaFilename = downloadPath + "/" + downloadSessionLegacyID + "meta.bin";


                byte[] data = new byte[2];

                // P1 and P2 are the first two bytes returned by ReadMetaData for the band's meta
                // file, so a download resumes from the last page saved.
                data = CommonFunctions.ReadMetaData(downloadMetaFilename);

                P1 = data[0];
                P2 = data[1];

                // A finished band is sent to idle instead of downloaded. Its files stay in place
                // until CheckForFinishedDownload moves them.
                if (P2 == P2max)
                {
                    // Download has finished
                    log.Info("Data ready band download has finished");
                    idleBand = BSD[update].bandID;
                }
                else
                {
                    // Download hasn't finished

                    log.Info("Data ready band download has not finished");
                    // The download branch serves this on the next pass with the P1/P2 just loaded.
                    // The database row is updated each time a page is queued.
                    downloadBandID = BSD[update].bandID;
                    downloadLegacyID = downloadSessionLegacyID;

                    Int16 version = BSD[update].version;
                    string eor = CommonFunctions.DecodeEORmk3(BSD[update].EOR);
                    log.Info("EOR set to : " + eor);
                    log.Info("Band version set to : " + version.ToString());

                    // Update related databases

                    DatabaseQueries.UpdateDataReadyBand("Band Redocked", downloadSessionLegacyID, eor, version.ToString());
                }

            }
            else
            {
                // Clear the ID
                currentDownloadingBand = 0;
                LogLevels.Trace(log, "No bands to download");
            }
        }

        /// <summary>
        /// If a band waiting to be activated has still not been activated after 10 seconds,
        /// clear the pending activation so the tower returns to its normal state.
        /// </summary>
        static void ClearOldPendingActivations()
        {
            // Compared in milliseconds with SwipeReceived.bandActivateTime. For example, 10 500 ms
            // after it, the check (more than 10 000) fires.
            long currentTime = DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;
            if ((SwipeReceived.bandIDToActivate != 0) & ((currentTime - SwipeReceived.bandActivateTime) > 10000))
            {
                string legacyId = CommonFunctions.GenerateLegacyID(SwipeReceived.bandIDToActivateSerial, (short)SwipeReceived.bandIDToActivate);
                log.Info("Reset band activation : " + legacyId);

                // put the Main page back into its normal 'ready to swipe' state
                DatabaseQueries.UpdateSwipeText("Band Activation Failed", legacyId);
                // and record the failed activation for this band
                ActivationFailures.Failed(legacyId, SwipeReceived.bandIDToActivate);

                SwipeReceived.bandActivateAttemptCount = 0;
                SwipeReceived.bandIDToActivate = 0;
                SwipeReceived.bandIDToActivateSerial = 0;
                // 255 makes the next pass send the clear-activation command.
                activateBand = 255; // Clear the tower's pending activation screen too
            }
        }

        /// <summary>
        /// For each meta file in the download folder, the band list is searched for its owner. An
        /// MK4 file is named by the peer address in BitConverter's dash form and moves when that
        /// band reports mode 0. An MK3 file is named by legacy ID, and FinishedDownloads decides
        /// whether it moves. The meta file is deleted before the move, so a band is never matched
        /// twice.
        /// </summary>
        private static void CheckForFinishedDownload()
        {
            LogLevels.Trace(log, "Check for bin files to move...");

            int i = 0;
            string oldPath = "";
            string newPath = "";

            string sessionSubmitName = "";
            string legacyId = "";
            string metaFilePath = "";

            string macAddress = "";
            int useCount = 0;

            // List all meta files in the download directory, to look for any matching a docked band
            foreach (string file in Directory.GetFiles(downloadPath, "*meta.bin"))
            {
                LogLevels.Trace(log, "File in directory = " + file);
                i = 0;
                while (i < BSD.Count)
                {
                    if (dockType == 4)
                    {

                        macAddress = BitConverter.ToString(BSD[i].peerAddress, 0, 6);
                        metaFilePath = downloadPath + "/" + macAddress + "meta.bin";

                        if (((BSD[i].mode == 0) & (Path.GetFileName(file) == Path.GetFileName(metaFilePath))))
                        {


                            log.Info(string.Format("Finished download match for {0}, and meta file {1}", macAddress, metaFilePath));
                            CommonFunctions.DeleteFile(metaFilePath);
                            // The upload name uses the band's use count minus one, for example
                            // AA-BB-CC-DD-EE-FF_4.bin when timesUsed is 5.
                            useCount = BSD[i].timesUsed - 1;
                            newPath = uploadPath + "/" + macAddress + "_" + useCount.ToString() + ".bin";
                            oldPath = downloadPath + "/" + macAddress + ".bin";
                            CommonFunctions.MoveFile(oldPath, newPath);
                            // Ends the search for this meta file only; the outer loop goes on to
                            // the next file.
                            break;// given that there should be only one file match with the current BSD[i] data, end looking for other files to match
                        }

                    }

                    else
                    {


                        // MK3

                        string remySerial = CommonFunctions.GenerateLegacyID(BSD[i].serial, BSD[i].bandID);

                        metaFilePath = downloadPath + "/" + remySerial + "meta.bin";

                        if (Path.GetFileName(file) == Path.GetFileName(metaFilePath))
                        {

                            // Mode 5 counts only when FinishedDownloads.IsFinishedMk3 accepts the
                            // meta file; the final decision is left to Mk3ReadyToMove.
                            if (FinishedDownloads.Mk3ReadyToMove(BSD[i].mode, BSD[i].mode == 5 && FinishedDownloads.IsFinishedMk3(file)))
                            {
                                if (BSD[i].mode == 5)
                                {
                                    log.Info("Wristband " + BSD[i].bandID + " finished downloading but isn't docked properly (mode 5): uploading its download anyway");
                                }
                                log.Info(string.Format("Finished download match for {0}, and meta file {1}", remySerial, metaFilePath));
                                CommonFunctions.DeleteFile(metaFilePath);


                                // Get the session data id matching the .bin file to update and pass to the destination filename

                                sessionSubmitName = DatabaseQueries.GetSessionDataID(remySerial).ToString();

                                newPath = uploadPath + "/" + sessionSubmitName + ".bin";
                                oldPath = downloadPath + "/" + remySerial + ".bin";

                                // "0" is the value the code treats as no activation for this band,
                                // and such data is kept aside instead.
                                if (sessionSubmitName == "0")
                                {
                                    // No activation knows this band on this PC, so its data has nowhere to go: keep it aside
                                    KeepUnmatchedDownload(remySerial, BSD[i].bandID, oldPath);
                                }
                                else
                                {
                                    CommonFunctions.MoveFile(oldPath, newPath);
                                    DatabaseQueries.UpdateDownloadedBand("Band Downloaded", remySerial, sessionSubmitName);
                                }
                                break;// given that there should be only one file match with the current BSD[i] data, end looking for other files to match
                            }
                        }

                    }

                    i++;

                }



            }
        }

        /// <summary>
        /// A band downloaded onto this PC but there is no activation on this dock for its legacy id,
        /// so its data can't be uploaded. Keep it in the Unmatched folder and send an alert about it.
        /// </summary>
        static void KeepUnmatchedDownload(string legacyID, int bandID, string downloadFile)
        {
            // Creates the Unmatched folder, then moves the file there under a name of the legacy
            // ID and a local yyyyMMdd-HHmmss timestamp, so repeated downloads do not collide. The
            // size is logged as 0 if the moved file is not found. Any error is logged rather than
            // thrown, so the dock loop keeps running.
            try
            {
                Directory.CreateDirectory(AppPaths.Unmatched);
                string kept = System.IO.Path.Combine(AppPaths.Unmatched, legacyID + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bin");
                CommonFunctions.MoveFile(downloadFile, kept);
                long bytes = File.Exists(kept) ? new FileInfo(kept).Length : 0;
                log.Warn("Wristband " + bandID + " (" + legacyID + ") downloaded " + bytes + " bytes but has no activation on this PC, " +
                    "so there is no member to upload it for: kept as " + kept);
                string message = "Wristband " + bandID + " (" + legacyID + ") downloaded a swim on " + Environment.MachineName +
                    " but wasn't activated on this docking station, so it can't be uploaded. Kept as " + kept + ".";
                // The alert is posted on a background task that is not awaited, so a slow post
                // does not hold up the dock loop.
                System.Threading.Tasks.Task.Run(() => windowsClubProject.Posts.slackPost.SendMessageToSlack(message, true, "dock_software_alerts"));
            }
            catch (Exception ex) { log.Info("Couldn't keep the unmatched download " + downloadFile + ": " + ex.Message); }
        }

    }
}
