/*
 * Decodes dock status blocks into static fields that other classes read, such as bandCount and
 * dockVoltage used by DockBays, and copies the bay state byte into ComPort.bayState.
 * ParseMK4DockStatus reads a 20-byte layout with low bytes first, and ParseLegacyDockStatusMK3 an
 * older layout with high bytes first. Both choose power image 1 above 8.0 and image 2 otherwise.
 * Exceptions are caught and logged, so a short array leaves fields updated up to the failing byte
 * and the rest unchanged.
 */
using log4net;
using System;
using System.Reflection;
using windowsClubProject;
using windowsClubProject.Properties;

namespace windowsClubProject
{
    public class DockStatus
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static byte[] dockPeerAddress = new byte[6];

        public static double dockVoltage = 0, dockVoltage2 = 0, dockCurrent = 0;
        public static byte dockStatus = 0;

        public static short bandCount = 0;

        public static short serial = 0, version = 0;

        public static short dwnChannel = 0;

        public static short downloadHandle = 0;

        public static short connectionError = 0;

        public static short dutyCycle = 0;

        public static short connectionStatus = 0;

        public static short pwmSetting = 0;

        /// <summary>
        /// Layout: 0–5 peer address, 6 band count, 7 status (also the bay state), 8–9 and 10–11 raw
        /// voltage and current, 12–13 version, and 14–15 the message count returned. Then 16
        /// handle, 17 duty cycle, 18 connection state and 19 PWM. Returns 0 if it fails before
        /// bytes 14–15 are read.
        /// </summary>
        public static short ParseMK4DockStatus(byte[] dockStatusData)
        {
            short message_count = 0;

            try
            {
                Array.Copy(dockStatusData, dockPeerAddress, 6);
                bandCount = Convert.ToInt16(dockStatusData[6]);

                dockStatus = dockStatusData[7];
                ComPort.bayState = dockStatusData[7];
                // Two-byte values take the first byte as low: 10 02 gives 0x0210 = 528.
                dockVoltage = BitConverter.ToInt16(new byte[] { dockStatusData[8], dockStatusData[9] }, 0);
                dockCurrent = BitConverter.ToInt16(new byte[] { dockStatusData[10], dockStatusData[11] }, 0);
                version = BitConverter.ToInt16(new byte[] { dockStatusData[12], dockStatusData[13] }, 0);
                message_count = BitConverter.ToInt16(new byte[] { dockStatusData[14], dockStatusData[15] }, 0);



                if (MainForm.HIDAttachedState)
                {
                    // connection and download handle not used in HID mode...
                    downloadHandle = 255;
                }
                else
                {
                    downloadHandle = Convert.ToInt16(dockStatusData[16]);
                }

                // Byte 16 feeds both downloadHandle (serial only) and connectionError.
                connectionError = Convert.ToInt16(dockStatusData[16]);

                // In HID mode this publishes 255 as DownloadManager.currentConnHandle.
                DownloadManager.currentConnHandle = downloadHandle;

                dutyCycle = Convert.ToInt16(dockStatusData[17]);
                connectionStatus = Convert.ToInt16(dockStatusData[18]);
                pwmSetting = Convert.ToInt16(dockStatusData[19]);


                dockVoltage = CommonFunctions.ConvertToVoltageNRF52(dockVoltage, 0.091);
                dockCurrent = CommonFunctions.ConvertToVoltageNRF52(dockCurrent, 0.001);


                string _peerAddress = BitConverter.ToString(dockPeerAddress, 0, 6);
                string _dockstatus = Convert.ToInt16(dockStatus).ToString();
                LogLevels.InfoOnChange(log, "dock status " + _peerAddress, String.Join("|", connectionStatus, _dockstatus, DownloadManager.waitForDownloadConnection, DownloadManager.currentlyDownloading, connectionError, dockVoltage > 8.0), String.Format("Dock Status = peer:{0} voltage:{1} current:{2} duty:{3} pwm:{4} conn_state:{5} state:{6} down_handle:{7} conn_handle:{8} waitForDown:{9} downloading:{10} conn_error:{11}",
                _peerAddress,
                dockVoltage.ToString("0.00"),
                dockCurrent.ToString("0"),
                dutyCycle.ToString(),
                pwmSetting.ToString(),
                CommonFunctions.GetConnectionStateText(connectionStatus),
                _dockstatus,
                downloadHandle,
                DownloadManager.currentConnHandle,
                DownloadManager.waitForDownloadConnection,
                DownloadManager.currentlyDownloading,
                connectionError
                ));



                if (dockVoltage > 8.0)
                {
                    MainForm.RequestUpdatePowerImage(1);
                }
                else
                {
                    MainForm.RequestUpdatePowerImage(2);
                }


            }
            catch (Exception ex)
            {
                log.Info("Error parsing MK4 dock status data" + ex.Message);
            }


            return message_count;

        }

        /// <summary>
        /// Returns bandCount, which is zeroed first, so a failure before byte 0 is read returns 0.
        /// Bytes: 0 band count, 1 version, 2–3 and 4–5 two voltages high byte first, 6 status and
        /// bay state, 7 download channel, 8 RF channel, 9–10 serial.
        /// </summary>
        public static short ParseLegacyDockStatusMK3(byte[] dockStatusData)
        {
            bandCount = 0;

            try
            {
                double scalingFactor = 83.865;


                bandCount = Convert.ToInt16(dockStatusData[0]);
                version = Convert.ToInt16(dockStatusData[1]);
                // High byte first: 03 47 gives 0x0347 = 839, which the scaling below turns into
                // 839 / 83.865 ≈ 10.00.
                dockVoltage = BitConverter.ToInt16(new byte[] { dockStatusData[3], dockStatusData[2] }, 0);
                dockVoltage2 = BitConverter.ToInt16(new byte[] { dockStatusData[5], dockStatusData[4] }, 0);
                dockStatus = dockStatusData[6];
                ComPort.bayState = dockStatusData[6];
                ComPort.dockDownloadChannel = Convert.ToInt16(dockStatusData[7]);
                ComPort.rfChannel = Convert.ToInt16(dockStatusData[8]);
                {
                    StoreLegacySerial(new byte[] { dockStatusData[10], dockStatusData[9] });
                }


                //Scale to volatge divider levels (by two for 2S LiPo) and then to Legacy MK3 Towers

                if (dockVoltage > 0)
                {
                    dockVoltage = dockVoltage / scalingFactor;
                }

                if (dockVoltage2 > 0)
                {
                    dockVoltage2 = dockVoltage2 / scalingFactor;
                }


                if (dockVoltage > 0 & dockVoltage2 > 0)
                {

                    // Current comes from the drop between the two voltages: 10.00 and 9.90 give
                    // 0.10 / 0.5 × 1000 = 200. It is zero when either reading is not positive.
                    dockCurrent = (dockVoltage - dockVoltage2) / 0.5 * 1000.0;
                }
                else
                {
                    dockCurrent = 0;
                }


                if (dockVoltage > 8.0)
                {
                    MainForm.RequestUpdatePowerImage(1);
                }
                else
                {
                    MainForm.RequestUpdatePowerImage(2);
                }
            }
            catch (Exception ex)
            {
                log.Info("Error parsing legacy MK3 dock status data" + ex.Message);
            }


            return bandCount;

        }

        /// <summary>
        /// Keeps a raw serial only in the range 100–500 inclusive and stores 0 otherwise. Dock byte
        /// 9 is the high byte: bytes 9 = 01 and 10 = 2C give 0x012C = 300, which is kept, while 600
        /// becomes 0.
        /// </summary>
        public static void StoreLegacySerial(byte[] input)
        {
            short tempSerial = BitConverter.ToInt16(input, 0);


            if (tempSerial < 100 | tempSerial > 500)
            {
                serial = 0;
            }
            else
            {
                serial = tempSerial;
            }

        }

    }





}
