/*
 * Shared helpers for both reader classes. One reports the on/off state of a port's control lines
 * for logging. The others split raw received text into scans and pick the first one.
 */
using System;
using System.IO.Ports;
using log4net;

namespace windowsClubProject
{
    /// <summary>
    /// Helpers for the serial card readers: the state of the port's control lines and
    /// the splitting of received text into scans.
    /// </summary>
    internal static class ReaderLines
    {
        /// <summary>States of the port's control lines.</summary>
        public static string Describe(SerialPort port)
        {
            try {
                // Reading the holding lines can throw, for example on a closed port, so the catch
                // returns a text instead of failing the caller.
                return "DTR " + OnOff(port.DtrEnable)
                    + ", RTS " + OnOff(port.RtsEnable)
                    + ", CTS " + OnOff(port.CtsHolding)
                    + ", DSR " + OnOff(port.DsrHolding)
                    + ", CD " + OnOff(port.CDHolding);
            } catch (Exception e) {
                return "unavailable (" + e.Message + ")";
            }
        }

        /// <summary>
        /// Splits whatever the driver returned into the scans it carried.
        /// Two lines arriving together are two scans, not one that must not be sent.
        /// </summary>
        public static string[] SplitScans(string raw) =>
            raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// The first complete scan the driver returned. Further scans that arrived with it
        /// are logged and ignored.
        /// </summary>
        public static string TakeScan(string raw, ILog log)
        {
            var scans = SplitScans(raw);
            // Nothing but line breaks or spaces gives null, which callers treat as no scan.
            if (scans.Length == 0) return null;
            // Only the first scan is logged, and only through LogSafe.Card.
            log.Info($@"Swipe received from COM Port reader: " + LogSafe.Card(scans[0]));
            if (scans.Length > 1)
                log.Info("COM Port reader sent " + scans.Length + " scans together (the USB link was held up); using the first, ignoring the rest");
            return scans[0];
        }

        private static string OnOff(bool on) => on ? "on" : "off";
    }
}
