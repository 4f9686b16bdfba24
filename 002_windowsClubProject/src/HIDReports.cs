/*
 * Report types the MK4 dock sends over USB HID, found in byte 1 of each report. DockParseHID
 * reassembles the master's status stream from them and decodes the slave tower reports.
 */
namespace windowsClubProject
{
    public static class HIDReports
    {
        /// <summary>Dock header (20 bytes); starts a status cycle.</summary>
        public const byte DOCK_CONNECT_STATUS_1 = 0x01;
        /// <summary>50 bytes of band entries; 50 of them follow the header.</summary>
        public const byte DOCK_CONNECT_STATUS_2 = 0x02;
        /// <summary>60 bytes of download data; 1024 of them follow when the header announces a download.</summary>
        public const byte DOCK_DOWNLOAD_STATUS = 0x03;
        /// <summary>Slave MK4 tower status (20 bytes).</summary>
        public const byte DOCK_STATUS_SLAVE_1 = 0x01;
        /// <summary>Slave MK3 tower status.</summary>
        public const byte DOCK_STATUS_SLAVE_2 = 0x04;
    }
}
