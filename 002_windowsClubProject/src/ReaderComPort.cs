/*
 * Runs the first card reader: a background loop polls one serial port, opens it from the
 * comPortReader setting, and passes each received scan to SwipeReceived.comPortInput.
 * ReaderComPortThread is the only caller of the open and close methods shown, and all of them
 * share the static ReaderPort, portOpen and status fields. When the setting names the scanner
 * model instead of a port, every port is opened in turn and probed until one replies with a
 * product name. A port that fails or disappears is closed, and the next passes retry with a delay
 * that doubles up to five seconds.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace windowsClubProject{
    public class ReaderComPort
    {
        /// <summary>
        /// Setting this event ends the thread loop at its next wait. The thread then closes the
        /// port and returns.
        /// </summary>
        public static ManualResetEvent ReaderComPortReset = new ManualResetEvent(false);
        /// <summary>
        /// Holds the one open port for this reader. It is null while nothing is open, and each open
        /// attempt replaces it.
        /// </summary>
        public static SerialPort ReaderPort;
        //Port accessed flags
        public static bool portOpen = false;
        /// <summary>
        /// Copied into ReadTimeout by both open methods.
        /// </summary>
        public static int readTimeOut = 100;
        /// <summary>
        /// Set true whenever an attempt fails, a read throws or the device vanishes. Cleared by
        /// OpenPort on success, or by the search loop when a port answers.
        /// </summary>
        public static bool cardReaderFault = false;
        /// <summary>
        /// Holds "Trying &lt;setting&gt;" while connecting and the bare port name once open.
        /// PortGone checks this value, so it must be the real port name while portOpen is true.
        /// </summary>
        public static string ReaderOneCurrentPort = "";
        /// <summary>
        /// Filled from PortDevice right after a successful open, so PortGone can compare against it
        /// later.
        /// </summary>
        private static string openedDevice = "";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// openedAt and firstData measure the time from opening to the first bytes received, logged
        /// once per opening.
        /// </summary>
        private static DateTime openedAt;
        private static bool firstData;

        private const int MaxRetryDelay = 5000;
        /// <summary>
        /// Wait used after a failed pass. It doubles from 1000 up to MaxRetryDelay and returns to
        /// 1000 once the port is open.
        /// </summary>
        private static int retryDelay = 1000;

        //Thread job function

        public static void ReaderComPortThread()
        {
            int delay;
            do {
                // Poll interval while the port is open. A failed pass may raise it below.
                delay = 1000;
                if (Properties.Settings.Default.useComPort){
                    try{
                        if (!portOpen) {
                            // If connection is lost, reconnect
                            if (Properties.Settings.Default.comPortReader != "None") {
                                string portName = Properties.Settings.Default.comPortReader;
                                ReaderOneCurrentPort = "Trying " + portName;
                                LogLevels.InfoOnChange(log, "reader 1", "Trying Reader COM Port : " + portName);
                                if (portName.Equals("Voyager 1400g")){
                                    // Stays true unless some port answers the probe, so an empty
                                    // port list or no match reports a fault.
                                    cardReaderFault = true;
                                    foreach (string portNameToTry in Platform.PlatformServices.System.GetPortNames()){
                                        LogLevels.Trace(log, "Searching for Voyager 1400g, trying COM Port : " + portNameToTry);
                                        // OpenPortSearch leaves a port open only when it returns
                                        // true. The break keeps that port from being replaced by
                                        // the next try.
                                        if (OpenPortSearch(portNameToTry)){
                                            
                                            cardReaderFault = false;
                                            break;
                                        }
                                    }
                                } else {
                                    // OpenPort sets portOpen and cardReaderFault itself and
                                    // swallows its own errors.
                                    OpenPort(portName);
                                }
                            } else {
                                LogLevels.InfoOnChange(log, "reader 1 setting", "Setting comPortReader not set");
                            }
                        } else if (!Platform.PlatformServices.System.PortGone(ReaderOneCurrentPort, openedDevice)){
                            string lines = ReaderLines.Describe(ReaderPort);
                            LogLevels.InfoOnChange(log, "reader 1 lines", lines, "COM Port Reader 1 lines: " + lines);
                            // ReadExisting empties the buffer on each turn. If a second chunk
                            // arrives during the loop, its scan replaces the one already stored.
                            while (ReaderPort.BytesToRead > 0) {
                                if (!firstData){
                                    firstData = true;
                                    // For example, data 2.6 s after opening is logged as "3 s",
                                    // because format "0" rounds to whole seconds.
                                    log.Info("COM Port Reader 1: first data " + (DateTime.UtcNow - openedAt).TotalSeconds.ToString("0") + " s after the port opened");
                                }
                                // TakeScan returns null when the text holds only line breaks or
                                // blanks, so comPortInput is left unchanged.
                                string scan = ReaderLines.TakeScan(ReaderPort.ReadExisting(), log);
                                if (scan != null){
                                    SwipeReceived.comPortInput = scan;
                                }
                            }
                        } else {
                            log.Info($@"COM Port Reader unplugged, reconnecting: " + ReaderOneCurrentPort);
                            // Clearing portOpen here makes the next pass take the reconnect
                            // branch.
                            ClosePort();
                            cardReaderFault = true;
                        }
                    }
                    catch (Exception ex){
                        log.Info($@"Error with COM Port:" + ex);
                        ClosePort();
                        cardReaderFault = true;
                        // Any exception forces the full five-second wait before the next attempt.
                        delay = MaxRetryDelay;
                    }
                    // Back off while the port keeps failing, start over once it stays open.
                    if (portOpen)
                        retryDelay = 1000;
                    else {
                        // Trace while failing: waits go 1000, 2000, 4000, 5000, 5000 ms. The first
                        // wait is 1000 because retryDelay begins at 1000.
                        delay = Math.Max(delay, retryDelay);
                        retryDelay = Math.Min(retryDelay * 2, MaxRetryDelay);
                    }
                }
            } while (!ReaderComPortReset.WaitOne(delay));
            // Runs on shutdown so the port is not left open when the thread ends.
            ClosePort();
            log.Info($@"Closing thread");
        }

        /// <summary>
        /// Opens the named port at 9600 baud, 8 data bits, no parity and one stop bit. On success
        /// it records the port, its device and the open time. On any failure it drops the port and
        /// marks a fault.
        /// </summary>
        public static void OpenPort(string portName)
        {
            //SerialPort Settings
            try
            {
                ReaderPort = new SerialPort(portName);
                ReaderPort.BaudRate = 9600;
                ReaderPort.DataBits = 8;
                ReaderPort.Parity = Parity.None;
                ReaderPort.StopBits = StopBits.One;
                ReaderPort.Handshake = Handshake.None;
                ReaderPort.DtrEnable = true; // provide power for usb powered card readers
                ReaderPort.RtsEnable = true; // some card readers do it on DTR and others on RTS
                ReaderPort.NewLine = Environment.NewLine;
                ReaderPort.ReceivedBytesThreshold = 1024;
                ReaderPort.ReadTimeout = readTimeOut;
                ReaderPort.ReadBufferSize = 1024;
                ReaderPort.Open();
                log.Info($@"COM Port Reader Serial port open: " + portName);
                // These state changes come after Open, so a failed attempt leaves the timing and
                // the InfoOnChange keys as they were.
                openedAt = DateTime.UtcNow;
                firstData = false;
                LogLevels.ResetOnChange("reader 1 lines");     // the login may already be on screen
                LogLevels.ResetOnChange("reader 1");
                LogLevels.ResetOnChange("reader 1 error");
                portOpen = true;
                cardReaderFault = false;
                ReaderOneCurrentPort = portName; // show which port the reader used
                // Captured after the name is stored, so the device and the name always describe
                // the same opening.
                openedDevice = Platform.PlatformServices.System.PortDevice(portName);
            }
            catch (Exception ex)
            {
                LogLevels.InfoOnChange(log, "reader 1 error", ex.Message, "Error accessing COM Port." + Environment.NewLine + ex.Message);
                ReaderPort?.Close();
                ReaderPort?.Dispose();
                ReaderPort = null;
                portOpen = false;
                cardReaderFault = true;
            }
        }

        /// <summary>
        /// Sets the port up exactly as OpenPort does, then sends a probe and keeps the port only if
        /// the reply contains "Product Name:". Returns true only in that case.
        /// </summary>
        public static bool OpenPortSearch(string portName)
        {
            bool success = false;
            //SerialPort Settings
            try
            {
                ReaderPort = new SerialPort(portName);
                ReaderPort.BaudRate = 9600;
                ReaderPort.DataBits = 8;
                ReaderPort.Parity = Parity.None;
                ReaderPort.StopBits = StopBits.One;
                ReaderPort.Handshake = Handshake.None;
                ReaderPort.DtrEnable = true; // provide power for usb powered card readers
                ReaderPort.RtsEnable = true; // some card readers do it on DTR and others on RTS
                ReaderPort.NewLine = Environment.NewLine;
                ReaderPort.ReceivedBytesThreshold = 1024;
                ReaderPort.ReadTimeout = readTimeOut;
                ReaderPort.ReadBufferSize = 1024;
                ReaderPort.Open();
                log.Info($@"COM Port Reader Serial port open: " + portName);
                openedAt = DateTime.UtcNow;
                firstData = false;
                LogLevels.ResetOnChange("reader 1 lines");     // the login may already be on screen
                LogLevels.ResetOnChange("reader 1");
                LogLevels.ResetOnChange("reader 1 error");
                // Set before the probe, so the else and catch branches must clear it again when
                // the port is dropped.
                portOpen = true;
                
                // Reset the card swipe reader
                System.Threading.Thread.Sleep(100);
                byte[] reset = new byte[] { 0x16, 0x4D, 0x0D, 0x52, 0x45, 0x56, 0x49, 0x4E, 0x46, 0x2E };
                // for Voyager 1400g reset <ctr V><M><CR>REVINF.
                ReaderPort.Write(reset, 0, reset.Length);
                System.Threading.Thread.Sleep(100);
                string response = "";
                while (ReaderPort.BytesToRead > 0)
                {
                    // Each read is appended to response, so the match below sees every chunk
                    // read.
                    response += ReaderPort.ReadExisting().ToString();
                    log.Info($@"Swipe Reader Info: " + "\n" + response);
                }
                // The "." stops at a line feed and Trim removes a trailing carriage return. For
                // example, "Product Name: ABC\r\n" gives "ABC".
                string pattern = @"Product Name:\s*(.*)";
                Match match = Regex.Match(response, pattern);

                if (match.Success){
                    string productName = match.Groups[1].Value.Trim();
                    log.Info($"Success found product Name: " + productName);
                    success = true;
                    // Only a matching port replaces the "Trying ..." status text.
                    ReaderOneCurrentPort = portName; // show which port the reader used
                    openedDevice = Platform.PlatformServices.System.PortDevice(portName);
                } else {
                    log.Info($"Product Name not found.");
                    ReaderPort.Close();
                    ReaderPort.Dispose();
                    ReaderPort = null;
                    portOpen = false;
                }
            }
            catch (Exception ex)
            {
                // cardReaderFault is not set here; the search loop in ReaderComPortThread has
                // already set it true.
                LogLevels.InfoOnChange(log, "reader 1 error", ex.Message, "Error accessing COM Port." + Environment.NewLine + ex.Message);
                ReaderPort.Close();
                ReaderPort.Dispose();
                ReaderPort = null;
                portOpen = false;
            }
            return success;
        }



        /// <summary>
        /// Does nothing to the port when ReaderPort is null, but always clears portOpen. If closing
        /// throws, the reference is still dropped so the next open builds a new port.
        /// </summary>
        public static void ClosePort()
        {
            try{
                if (ReaderPort != null){
                    if (ReaderPort.IsOpen){
                        ReaderPort.Close();
                    }
                    ReaderPort.Dispose();
                    ReaderPort = null;
                }
                portOpen = false;
                log.Info($@"COM Port Reader Serial port closed");
            } catch (Exception ex){
                log.Info($@"Error closing port." + Environment.NewLine + ex.Message);
                ReaderPort = null;
                portOpen = false;
            }
        }

    }
}
