/*
 * Reassembles the dock's multi-report HID status stream and hands complete blocks to
 * ParseBandStatus.ParseBandData. Byte 1 of each report is its type, and the payload starts at byte
 * 2. A first-status report resets all counters and supplies the 20-byte dock header, then 50 band
 * reports of 50 bytes follow. When the header's packet count is nonzero, 1024 download reports of
 * 60 bytes complete the block; slave tower reports are decoded separately, 20 bytes at a time.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;

namespace windowsClubProject
{
    public class DockParseHID
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 20 + 50 × 50 = 2520 bytes; fullData adds 1024 × 60 = 61440 for 63960 in all.
        /// </summary>
        public static byte[] statusData = new byte[DOCK_STATUS_SIZE + BAND_STATUS_PACKET_COUNT * 50];
        public static byte[] downloadData = new byte[DOWNLOAD_DATA_PACKET_COUNT * 60];
        public static byte[] fullData = new byte[DOCK_STATUS_SIZE + BAND_STATUS_PACKET_COUNT * 50 + DOWNLOAD_DATA_PACKET_COUNT * 60];
        public static byte[] slaveStatusData = new byte[64];

        public static bool statusDataComplete = false;

        public static int statusDataCount = 0;

        public static int downloadDataCount = 0;

        public static int downloadDataPackets = 0;

        const int DOCK_STATUS_SIZE = 20;

        const int BAND_STATUS_PACKET_COUNT = 50;

        const int DOWNLOAD_DATA_PACKET_COUNT = 1024;

        public static void ParseRecievedHIDPacket(byte[] RxPacket)
        {


            // Only this report resets the counters, so reports that arrive before it append
            // wherever the counters currently stand.
            if (RxPacket[1] == HIDReports.DOCK_CONNECT_STATUS_1)
            {
                LogLevels.Trace(log, "0x01 message received");

                statusDataComplete = false;
                downloadDataPackets = 0;
                statusDataCount = 0;
                downloadDataCount = 0;



                Array.Copy(RxPacket, 2, statusData, 0, DOCK_STATUS_SIZE);

                // Bytes 14–15 of the header, low byte first on a little-endian host. Only whether
                // the value is above zero is used; completion below always waits for the fixed
                // 1024 reports.
                downloadDataPackets = BitConverter.ToInt16(new byte[] { statusData[14], statusData[15] }, 0);
                LogLevels.Trace(log, "downloadDataCount = " + (downloadDataPackets).ToString());



            }

            if (RxPacket[1] == HIDReports.DOCK_CONNECT_STATUS_2 && statusDataCount != BAND_STATUS_PACKET_COUNT)
            {

                // The third band report (count 2) lands at 20 + 2 × 50 = 120. Once 50 have
                // arrived, further band reports are ignored until the next header.
                int offset = DOCK_STATUS_SIZE + (statusDataCount * 50);
                Array.Copy(RxPacket, 2, statusData, offset, 50);
                statusDataCount++;

                if (statusDataCount == BAND_STATUS_PACKET_COUNT)
                {
                    if (downloadDataPackets > 0)
                    {
                        log.Debug("Wait for download data to come through...");
                    }
                    else
                    {

                        LogLevels.Trace(log, "Parse dock and band status data...");
                        ParseBandStatus.ParseBandData(statusData);


                    }
                }
            }


            if (RxPacket[1] == HIDReports.DOCK_DOWNLOAD_STATUS && downloadDataCount != DOWNLOAD_DATA_PACKET_COUNT)
            {
                // RxPacket must hold at least 62 bytes for this copy.
                int offset = downloadDataCount * 60;
                Array.Copy(RxPacket, 2, downloadData, offset, 60);
                downloadDataCount++;

                if (downloadDataCount == DOWNLOAD_DATA_PACKET_COUNT)
                {

                    log.Debug("Copy arrays...");
                    Array.Copy(statusData, 0, fullData, 0, DOCK_STATUS_SIZE + BAND_STATUS_PACKET_COUNT * 50);
                    Array.Copy(downloadData, 0, fullData, DOCK_STATUS_SIZE + BAND_STATUS_PACKET_COUNT * 50, DOWNLOAD_DATA_PACKET_COUNT * 60);

                    LogLevels.Trace(log, "Parse dock and band status and download data...");
                    ParseBandStatus.ParseBandData(fullData);


                }

            }





        }


        public static void ParseRecievedHIDPacketSlave(byte[] RxPacket)
        {

            if (RxPacket[1] == HIDReports.DOCK_STATUS_SLAVE_2)
            {
                LogLevels.Trace(log, "0x04 SLAVE message received - MK3 tower");

                // Only the first 20 bytes of slaveStatusData are refreshed; the rest keeps
                // whatever it held.
                Array.Copy(RxPacket, 2, slaveStatusData, 0, 20);
                DockStatusSlave.ParseSlaveDockStatusLegacy(slaveStatusData);
            }

            if (RxPacket[1] == HIDReports.DOCK_STATUS_SLAVE_1)
            {
                LogLevels.Trace(log, "0x01 SLAVE message received - MK4 tower");

                Array.Copy(RxPacket, 2, slaveStatusData, 0, 20);
                DockStatusSlave.ParseSlaveDockStatus(slaveStatusData);
            }

        }




    }


}
