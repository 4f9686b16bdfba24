/*
 * Runs the second card reader with the same logic as the first, but from the useComPortTwo and
 * comPortReaderTwo settings and with its own static port, flags and retry delay. A background loop
 * opens the configured port, or probes every port for the scanner model, and reads scans into the
 * same SwipeReceived.comPortInput. While the port is open it reads on each pass. When the port
 * throws or PortGone reports it missing, the port is closed and reopened on later passes, with
 * waits doubling from one to five seconds.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace windowsClubProject{
    public class ReaderComPortTwo
    {
        /// <summary>
        /// Setting this event stops the loop at its next wait, after which the port is closed.
        /// </summary>
        public static ManualResetEvent ReaderComPortReset = new ManualResetEvent(false);
        /// <summary>
        /// This reader's own port; null whenever no port is open. Every open attempt assigns a new
        /// instance.
        /// </summary>
        public static SerialPort ReaderPort;

        //Port accessed flags
        public static bool portOpen = false;
        /// <summary>
        /// Used as ReadTimeout for each port this class opens.
        /// </summary>
        public static int readTimeOut = 100;
        /// <summary>
        /// True after a failed open, an error while reading, or an unplug. Reset on a successful
        /// OpenPort or a successful search.
        /// </summary>
        public static bool cardReaderFault = false;
        /// <summary>
        /// Shows "Trying &lt;setting&gt;" until a port opens, then the bare port name that PortGone
        /// is given.
        /// </summary>
        public static string ReaderTwoCurrentPort = "";
        /// <summary>
        /// Device recorded by PortDevice at open time, used by PortGone to notice the reader going
        /// away.
        /// </summary>
        private static string openedDevice = "";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Together with firstData, this lets the loop log how long after opening the first bytes
        /// came.
        /// </summary>
        private static DateTime openedAt;
        private static bool firstData;

        private const int MaxRetryDelay = 5000;
        /// <summary>
        /// Current back-off wait. It doubles on each failed pass to at most 5000 and resets to 1000
        /// while the port is open.
        /// </summary>
        private static int retryDelay = 1000;

        //Thread job function

        public static void ReaderComPortThread()
        {
            int delay;
            do {
                // Normal one-second poll interval. A failure may lengthen it below.
                delay = 1000;
                if (Properties.Settings.Default.useComPortTwo){
                    try{
                        if (!portOpen) {
                            // If connection is lost, reconnect
                            if (Properties.Settings.Default.comPortReaderTwo != "None") {
                                string portName = Properties.Settings.Default.comPortReaderTwo;
                                ReaderTwoCurrentPort = "Trying " + portName;
                                LogLevels.InfoOnChange(log, "reader 2", "Trying Reader COM Port : " + portName);
                                if (portName.Equals("Voyager 1400g")){
                                    // Remains true if no listed port answers the probe.
                                    cardReaderFault = true;
                                    foreach (string portNameToTry in Platform.PlatformServices.System.GetPortNames()){
                                        LogLevels.Trace(log, "Searching for Voyager 1400g, trying COM Port : " + portNameToTry);
                                        // A true result means the probed port is now ReaderPort
                                        // and open. Breaking keeps the loop from opening another
                                        // port over it.
                                        if (OpenPortSearch(portNameToTry)){
                                            
                                            cardReaderFault = false;
                                            break;
                                        }
                                    }
                                } else {
                                    // OpenPort handles its own exceptions and sets portOpen
                                    // itself.
                                    OpenPort(portName);
                                }
                            } else {
                                LogLevels.InfoOnChange(log, "reader 2 setting", "Setting comPortReader not set");
                            }
                        } else if (!Platform.PlatformServices.System.PortGone(ReaderTwoCurrentPort, openedDevice)){
                            string lines = ReaderLines.Describe(ReaderPort);
                            LogLevels.InfoOnChange(log, "reader 2 lines", lines, "COM Port Reader 2 lines: " + lines);
                            // Repeats until the driver buffer is empty. The last non-null scan
                            // read in this pass is the one stored.
                            while (ReaderPort.BytesToRead > 0) {
                                if (!firstData){
                                    firstData = true;
                                    // Elapsed time is rounded to whole seconds, so 0.4 s logs as
                                    // "0 s".
                                    log.Info("COM Port Reader 2: first data " + (DateTime.UtcNow - openedAt).TotalSeconds.ToString("0") + " s after the port opened");
                                }
                                // Scans made only of line breaks or spaces come back null and are
                                // skipped.
                                string scan = ReaderLines.TakeScan(ReaderPort.ReadExisting(), log);
                                if (scan != null){
                                    SwipeReceived.comPortInput = scan;
                                }
                            }
                        } else {
                            log.Info($@"COM Port Reader unplugged, reconnecting: " + ReaderTwoCurrentPort);
                            // With portOpen false after this, the next pass attempts a reconnect.
                            ClosePort();
                            cardReaderFault = true;
                        }
                    }
                    catch (Exception ex){
                        log.Info($@"Error with COM Port:" + ex);
                        ClosePort();
                        cardReaderFault = true;
                        // An exception skips straight to the five-second wait.
                        delay = MaxRetryDelay;
                    }
                    // Back off while the port keeps failing, start over once it stays open.
                    if (portOpen)
                        retryDelay = 1000;
                    else {
                        // Example run of failures: 1000, 2000, 4000, then 5000 ms each time, until
                        // a pass ends with the port open.
                        delay = Math.Max(delay, retryDelay);
                        retryDelay = Math.Min(retryDelay * 2, MaxRetryDelay);
                    }
                }
            } while (!ReaderComPortReset.WaitOne(delay));
            // Always runs after the loop, so stopping the thread releases the port.
            ClosePort();
            log.Info($@"Closing thread");
        }

        /// <summary>
        /// Configures and opens the named port (9600 8N1, no handshake). On success it updates the
        /// status fields. On failure it drops the port and flags a fault.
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
                // Timing and key resets happen only after a successful Open.
                openedAt = DateTime.UtcNow;
                firstData = false;
                LogLevels.ResetOnChange("reader 2 lines");     // the login may already be on screen
                LogLevels.ResetOnChange("reader 2");
                LogLevels.ResetOnChange("reader 2 error");
                portOpen = true;
                cardReaderFault = false;
                ReaderTwoCurrentPort = portName; // show which port the reader used
                // The device is recorded for the same port name that was just stored.
                openedDevice = Platform.PlatformServices.System.PortDevice(portName);
            }
            catch (Exception ex)
            {
                LogLevels.InfoOnChange(log, "reader 2 error", ex.Message, "Error accessing COM Port." + Environment.NewLine + ex.Message);
                ReaderPort?.Close();
                ReaderPort?.Dispose();
                ReaderPort = null;
                portOpen = false;
                cardReaderFault = true;
            }
        }

        /// <summary>
        /// Opens a port with OpenPort's settings and sends a probe. It keeps the port and returns
        /// true only when the reply holds "Product Name:", and closes it otherwise.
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
                LogLevels.ResetOnChange("reader 2 lines");     // the login may already be on screen
                LogLevels.ResetOnChange("reader 2");
                LogLevels.ResetOnChange("reader 2 error");
                // Marked open before probing. Both failure paths clear it again.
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
                    // Each loop turn adds to response, so all the chunks are matched.
                    response += ReaderPort.ReadExisting().ToString();
                    log.Info($@"Swipe Reader Info: " + "\n" + response);
                }
                // Captures the rest of the line after the label. For "Product Name: ABC\r\n", Trim
                // yields "ABC".
                string pattern = @"Product Name:\s*(.*)";
                Match match = Regex.Match(response, pattern);

                if (match.Success){
                    string productName = match.Groups[1].Value.Trim();
                    log.Info($"Success found product Name: " + productName);
                    success = true;
                    // The status text changes from "Trying ..." to a port name only when the probe
                    // matched.
                    ReaderTwoCurrentPort = portName; // show which port the reader used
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
                // Leaves cardReaderFault as the search loop set it, which is true.
                LogLevels.InfoOnChange(log, "reader 2 error", ex.Message, "Error accessing COM Port." + Environment.NewLine + ex.Message);
                ReaderPort.Close();
                ReaderPort.Dispose();
                ReaderPort = null;
                portOpen = false;
            }
            return success;
        }

        /// <summary>
        /// Clears portOpen even when ReaderPort is already null. If Close or Dispose throws, the
        /// reference is still discarded.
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
