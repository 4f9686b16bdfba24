/*
 * Parses status packets from the slave dock into static fields that other code reads, then asks
 * MainForm to update the slave power image. ParseSlaveDockStatus reads the current packet layout
 * at fixed byte offsets. ParseSlaveDockStatusLegacy reads an older layout that also carries a
 * second voltage and a serial number. Any exception, including one from a packet that is too
 * short, is caught and logged, so fields written before the failing index keep their new values.
 */
using System;
using windowsClubProject;

namespace windowsClubProject
{
    //This class gets a copy of the slave dock status data and parses it

    public class DockStatusSlave
    {
        //Registers
        public static byte[] dockPeerAddress = new byte[6];
        /// <summary>
        /// dockVoltage2 and serial are only written by the legacy parser; the current parser leaves
        /// them at whatever value they last held.
        /// </summary>
        public static double dockVoltage = 0, dockVoltage2 = 0, dockCurrent = 0;
        public static byte dockStatus = 0;
        public static short serial = 0, version = 0;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void ParseSlaveDockStatus(byte[] dockStatusData)
        {
            try
            {
                //Get the data and parse it
                Array.Copy(dockStatusData, 0, dockPeerAddress, 0, 6);
                dockStatus = dockStatusData[7];

                // BitConverter.ToInt16 on the bytes in packet order makes byte 8 the low byte on a
                // little-endian host; the legacy parser swaps the order instead.
                dockVoltage = BitConverter.ToInt16(new byte[] { dockStatusData[8], dockStatusData[9] }, 0);
                dockCurrent = BitConverter.ToInt16(new byte[] { dockStatusData[10], dockStatusData[11] }, 0);
                version = BitConverter.ToInt16(new byte[] { dockStatusData[12], dockStatusData[13] }, 0);

                // The fields first hold raw counts and are then overwritten with the converted
                // values, and each channel uses its own factor.
                dockVoltage = CommonFunctions.ConvertToVoltageNRF52(dockVoltage, 0.091);
                dockCurrent = CommonFunctions.ConvertToVoltageNRF52(dockCurrent, 0.001000);

                // The converted voltage picks the image: above 8 gives 1, and anything else,
                // including 0 or negative, gives 2.
                if (dockVoltage > 8)
                {
                    MainForm.RequestUpdateSlavePowerImage(1);
                }
                else
                {
                    MainForm.RequestUpdateSlavePowerImage(2);
                }
            }
            catch (Exception ex)
            {
                log.Info("Error parsing SLAVE dock status data" + ex.Message);
            }
        }

        public static void ParseSlaveDockStatusLegacy(byte[] dockStatusData)
        {
            try
            {
                //Get the data and parse it
                version = Convert.ToInt16(dockStatusData[0]);
                // Bytes are passed high-then-low, so on a little-endian host byte 1 is the high
                // byte of the raw reading.
                dockVoltage = BitConverter.ToInt16(new byte[] { dockStatusData[2], dockStatusData[1] }, 0);
                dockVoltage2 = BitConverter.ToInt16(new byte[] { dockStatusData[4], dockStatusData[3] }, 0);
                dockStatus = dockStatusData[5];
                serial = (BitConverter.ToInt16(new byte[] { dockStatusData[7], dockStatusData[6] }, 0));
                double ADCConvert = 83.865;

                // Zero or negative raw readings skip scaling and stay as raw values, which then
                // fail the positive checks below.
                if (dockVoltage > 0)
                {
                    dockVoltage = dockVoltage / ADCConvert;
                }

                if (dockVoltage2 > 0)
                {
                    dockVoltage2 = dockVoltage2 / ADCConvert;
                }

                // Current is worked out from the gap between the two scaled voltages, and only
                // when both are positive. For example, raw 1000 and 990 give about 11.924 and
                // 11.805, and 0.119 × 2000 ≈ 238.5.
                if (dockVoltage > 0 && dockVoltage2 > 0)
                {
                    dockCurrent = (dockVoltage - dockVoltage2) * 2000;
                }
                else
                {
                    dockCurrent = 0;
                }

                if (dockVoltage > 8)
                {
                    MainForm.RequestUpdateSlavePowerImage(1);
                }
                else
                {
                    MainForm.RequestUpdateSlavePowerImage(2);
                }
            }
            catch (Exception ex)
            {
                log.Info("Error parsing SLAVE dock status data" + ex.Message);
            }
        }
    }
}
