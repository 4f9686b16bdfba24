/*
 * Builds band commands into one of two shared outgoing buffers and marks them pending. When
 * MainForm.HIDAttachedState is true, a command goes into MainForm.HIDCommandMessage as a route
 * byte, the band's 6-byte peer address, BAND_COMMAND, the command code and its parameters.
 * Otherwise it goes into ComPort.mk4CommandMessage with ComPort.mk4MessageLength, and the target
 * address is stored in ComPort.peerAddress. Every builder first checks the pending flag of its
 * path and returns false, leaving the buffer as it is, while an earlier command is still marked.
 */
using log4net;
using log4net.Appender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using windowsClubProject.Properties;

namespace windowsClubProject
{
    public class DockCommandsMK4
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A 2400-byte block copied unchanged to the end of every activation command on both paths,
        /// so whatever it holds at the moment of the call is what gets queued.
        /// </summary>
        public static byte[] laneDisplayPacket = new byte[2400];

        /*------------------------------------------------------------------
        ActivateBand
        ------------------------------------------------------------------*/
        public static bool ActivateBandMK4(byte[] peerAddress, string user_Id, string swipeTime)
        {
            byte[] poolLengthBytes = new byte[2];
            byte[] userIdBytes = new byte[50];
            byte[] activationTime = new byte[25];
            byte[] filler = new byte[150];
            byte[] tFilter = new byte[10];

            // Pool length in tenths, converted with Convert.ToInt16, which throws above 32767: 25
            // gives 250 and 50 gives 500.
            int poolLengthConv = Convert.ToInt16(Settings.Default.currentLength * 10);

            {
                // Low byte first on a little-endian host: 250 becomes FA 00 and 500 becomes F4 01.
                poolLengthBytes[0] = BitConverter.GetBytes(poolLengthConv)[0];
                poolLengthBytes[1] = BitConverter.GetBytes(poolLengthConv)[1];
            }

            log.Info("Check pool length conversion = " + BitConverter.ToString(poolLengthBytes, 0, 2));

            // tFilter holds the gyro on/off flag in byte 0, fixed values 4 and 2 in bytes 1 and 2,
            // and the MI on/off flag in byte 3; bytes 4–9 stay zero.
            if (Settings.Default.enableGyro)
            {
                tFilter[0] = 1;
            }
            else
            {
                tFilter[0] = 0;
            }

            tFilter[1] = 4;
            tFilter[2] = 2;

            if (Settings.Default.enableMI)
            {
                tFilter[3] = 1;
            }
            else
            {
                tFilter[3] = 0;
            }


            {
                // GetBytes replaces the preallocated arrays, so each copy below moves exactly the
                // string's byte count. user_Id must fit in 50 ASCII bytes and swipeTime in 25, or
                // they run into the next field. Shorter strings leave the remainder zero from the
                // buffer clear, non-ASCII characters become '?', and a null string throws before
                // anything is queued.
                userIdBytes = Encoding.ASCII.GetBytes(user_Id);
                activationTime = Encoding.ASCII.GetBytes(swipeTime);
                // Filler is all 0xFF.
                for (int i = 0; i < 150; i++)
                { filler[i] = 255; }
            }

            //--------------------------------------------------------------------
            // HID direct to NRF52
            //--------------------------------------------------------------------

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Activate band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                // Checked before the buffer is touched, so a pending command or activation is
                // never overwritten.
                if (MainForm.HIDCommandSet || MainForm.HIDActivateCommandSet) return false;

                // The payload fields are variable-length, so clearing keeps bytes from a previous
                // command out of the unused tail of each field.
                Array.Clear(MainForm.HIDCommandMessage, 0, MainForm.HIDCommandMessage.Length);

                MainForm.HIDCommandMessage[0] = HIDCommands.ON_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.ACTIVATE_BAND_COMMAND;
                // Fixed parameter value 30, also written at byte 2 of the serial layout.
                MainForm.HIDCommandMessage[9] = 30;
                Array.Copy(poolLengthBytes, 0, MainForm.HIDCommandMessage, 10, poolLengthBytes.Length);
                Array.Copy(userIdBytes, 0, MainForm.HIDCommandMessage, 12, userIdBytes.Length);
                Array.Copy(activationTime, 0, MainForm.HIDCommandMessage, 12 + 50, activationTime.Length);
                Array.Copy(tFilter, 0, MainForm.HIDCommandMessage, 12 + 50 + 25, tFilter.Length);
                Array.Copy(filler, 0, MainForm.HIDCommandMessage, 12 + 50 + 25 + 10, filler.Length);
                Array.Copy(laneDisplayPacket, 0, MainForm.HIDCommandMessage, 12 + 50 + 25 + 10 + 150, laneDisplayPacket.Length);

                // Activation spans several HID reports, so it is marked with its own flags and the
                // extra packet count instead of HIDCommandSet.
                MainForm.HIDCommandExtraPackets = HIDCommands.ACTIVATE_COMMAND_PACKET_COUNT;
                MainForm.HIDActivateCommandFirstPacketSet = true;

                MainForm.HIDActivateCommandSet = true;

                return true;
            }

            //--------------------------------------------------------------------
            // MK4 BON / Serial
            //--------------------------------------------------------------------


            {
                log.Info("MK4 Command - Activate band (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                Array.Clear(ComPort.mk4CommandMessage, 0, ComPort.mk4CommandMessage.Length);

                ComPort.mk4MessageLength = 241;

                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_ACTIVATE_BAND;
                ComPort.mk4CommandMessage[2] = 30;

                Array.Copy(poolLengthBytes, 0, ComPort.mk4CommandMessage, 3, poolLengthBytes.Length);
                Array.Copy(userIdBytes, 0, ComPort.mk4CommandMessage, 5, userIdBytes.Length);
                Array.Copy(activationTime, 0, ComPort.mk4CommandMessage, 5 + 50, activationTime.Length);
                Array.Copy(tFilter, 0, ComPort.mk4CommandMessage, 5 + 50 + 25, tFilter.Length);
                Array.Copy(filler, 0, ComPort.mk4CommandMessage, 5 + 50 + 25 + 10, filler.Length);
                Array.Copy(laneDisplayPacket, 0, ComPort.mk4CommandMessage, 5 + 50 + 25 + 10 + 150, laneDisplayPacket.Length);

                // Bytes 960–963 lie inside the copied lane display block (its bytes 720–723, since
                // the block starts at 240), so they are zeroed only after the copy and must stay
                // after it.
                ComPort.mk4CommandMessage[960] = 0;
                ComPort.mk4CommandMessage[961] = 0;
                ComPort.mk4CommandMessage[962] = 0;
                ComPort.mk4CommandMessage[963] = 0;

                ComPort.mk4Command = true;

                // The array reference is stored, not a copy, so later changes to the caller's
                // array are visible through ComPort.peerAddress.
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }

        /*------------------------------------------------------------------
        HighlightBand
        ------------------------------------------------------------------*/
        public static bool HighlightBandMK4(byte[] peerAddress)
        {


            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Highlight band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;


                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.HIGHLIGHT_BAND_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.HIGHLIGHT_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;
            }




            {
                log.Info("MK4 Command - Highlight band (command in progress = " + ComPort.mk4Command.ToString() + ")");

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_HIGHLIGHT_BAND;
                ComPort.mk4CommandMessage[2] = 5; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }




        /*------------------------------------------------------------------
        PrssureTestBand
        ------------------------------------------------------------------*/
        public static bool PrssureTestBandMK4(byte[] peerAddress)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Pressure test band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;

                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.PRESSURE_TEST_BAND_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.PRESSURE_TEST_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;
            }

            {
                log.Info("MK4 Command - Pressure test band (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_PILL_TEST_BAND;
                ComPort.mk4CommandMessage[2] = 180; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }

        /*------------------------------------------------------------------
        PBGotoDownloadMode
        ------------------------------------------------------------------*/
        public static bool PBGotoDownloadMode(byte[] peerAddress)
        {

            if (MainForm.HIDAttachedState)
            {

                log.Info("HID MK4 Command - IDLE band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;

                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.GOTO_DOWNLOAD_MODE_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.GOTO_DOWNLOAD_MODE_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;
            }

            return true;

        }

        /*------------------------------------------------------------------
        PBGotoShippingMode
        ------------------------------------------------------------------*/
        public static bool PBGotoShippingMode(byte[] peerAddress)
        {

            if (MainForm.HIDAttachedState)
            {

                log.Info("HID MK4 Command - IDLE band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;

                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.GOTO_SHIPPING_MODE_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.GOTO_SHIPPING_MODE_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;
            }

            return true;

        }

        /*------------------------------------------------------------------
        BootBand
        ------------------------------------------------------------------*/
        public static bool BootBandMK4(byte[] peerAddress)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Boot band (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;


                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.BOOT_BAND_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.BOOT_BAND_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;

            }


            {
                log.Info("MK4 Command - Boot band (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_BOOT_BAND;
                ComPort.mk4CommandMessage[2] = 0; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }

        /*------------------------------------------------------------------
        SetBandIDMK4
        ------------------------------------------------------------------*/
        public static bool SetBandIDMK4(byte[] peerAddress, int bandID, short timesUsed)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Set band ID (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");

                if (MainForm.HIDCommandSet) return false;


                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.SET_BAND_ID_COMMAND;
                MainForm.HIDCommandMessage[9] = Convert.ToByte(bandID);
                MainForm.HIDCommandMessage[10] = BitConverter.GetBytes(timesUsed)[0];
                MainForm.HIDCommandMessage[11] = BitConverter.GetBytes(timesUsed)[1];

                MainForm.HIDCommandSet = true;

                return true;

            }


            {
                log.Info("MK4 Command - Set band ID (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_SET_BAND_ID;
                ComPort.mk4CommandMessage[2] = Convert.ToByte(bandID); //band id 
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }


        /*------------------------------------------------------------------
        ConnectToBandMK4
        ------------------------------------------------------------------*/
        public static bool ConnectToBandMK4(byte[] peerAddress)
        {


            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - NOT IMPLEMENTEND");

                return true;
            }

            {
                log.Info("MK4 Command - Connect to band (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_CONNECT;
                ComPort.mk4CommandMessage[2] = 0; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }




        /*------------------------------------------------------------------
        StartDownload
        ------------------------------------------------------------------*/
        public static bool StartDownloadMK4(byte[] peerAddress, int P1, int P2, int pageCountBy4, int blockCount)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Start Download (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");


                if (MainForm.HIDCommandSet) return false;

                byte[] timeStampBytes = new byte[25];
                // The format yields 25 characters: 19 for date and time, a space, the signed hour
                // offset from zz and a literal 00. UtcNow always gives +0000, and '/' and ':' are
                // the current culture's separators.
                timeStampBytes = Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss zz00"));

                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.START_DOWNLOAD_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.START_DOWNLOAD_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandMessage[10] = Convert.ToByte(P1);
                MainForm.HIDCommandMessage[11] = Convert.ToByte(P2);
                MainForm.HIDCommandMessage[12] = Convert.ToByte(pageCountBy4);
                MainForm.HIDCommandMessage[13] = Convert.ToByte(blockCount);


                Array.Copy(timeStampBytes, 0, MainForm.HIDCommandMessage, 14, timeStampBytes.Length);

                MainForm.HIDCommandSet = true;

                return true;
            }

            {
                log.Info("MK4 Command - Start Download (command in progress = " + ComPort.mk4Command.ToString());

                if (ComPort.mk4Command) return false;

                byte[] timeStampBytes = new byte[25];
                // Local time here, so the offset is the host's: UTC+10 gives +1000 and UTC-5 gives
                // -0500. A half-hour zone such as UTC+5:30 is written +0500, because zz supplies
                // only whole hours.
                timeStampBytes = Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss zz00"));

                // Cleared first so no bytes from a previous, longer command remain after the
                // terminator.
                Array.Clear(ComPort.mk4CommandMessage, 0, ComPort.mk4CommandMessage.Length);
                ComPort.mk4MessageLength = 8;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_START_DOWNLOAD;
                ComPort.mk4CommandMessage[2] = 0;

                ComPort.mk4CommandMessage[3] = Convert.ToByte(P1);
                ComPort.mk4CommandMessage[4] = Convert.ToByte(P2);
                ComPort.mk4CommandMessage[5] = Convert.ToByte(pageCountBy4);
                ComPort.mk4CommandMessage[6] = Convert.ToByte(blockCount);


                Array.Copy(timeStampBytes, 0, ComPort.mk4CommandMessage, 7, timeStampBytes.Length);
                ComPort.mk4CommandMessage[32] = 0;

                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }




        /*------------------------------------------------------------------
        EndDownload
        ------------------------------------------------------------------*/
        public static bool EndDownloadMK4(int connHandle)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - End Download (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");


                if (MainForm.HIDCommandSet) return false;


                MainForm.HIDCommandMessage[0] = HIDCommands.ON_COMPUTER;
                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.END_DOWNLOAD_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.END_DOWNLOAD_COMMAND_PACKET_COUNT; //command delay

                MainForm.HIDCommandSet = true;

                return true;
            }

            {
                log.Info("MK4 Command - End Download (command in progress = " + ComPort.mk4Command.ToString());


                if (ComPort.mk4Command) return false;



                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = Convert.ToByte(connHandle);
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_END_DOWNLOAD;
                ComPort.mk4CommandMessage[2] = 0; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4DownloadCommand = true;

                return true;
            }

        }

        /*------------------------------------------------------------------
        EndDownload
        ------------------------------------------------------------------*/
        public static bool EndDownloadMK4NotConnected(byte[] peerAddress)
        {

            if (MainForm.HIDAttachedState)
            {
                log.Info("HID MK4 Command - Force end download (command in progress = " + MainForm.HIDCommandSet.ToString() + ")");


                if (MainForm.HIDCommandSet) return false;


                MainForm.HIDCommandMessage[0] = HIDCommands.OFF_COMPUTER_BAND;

                Array.Copy(peerAddress, 0, MainForm.HIDCommandMessage, 1, 6);

                MainForm.HIDCommandMessage[7] = HIDCommands.BAND_COMMAND;
                MainForm.HIDCommandMessage[8] = HIDCommands.END_DOWNLOAD_COMMAND;
                MainForm.HIDCommandMessage[9] = HIDCommands.END_DOWNLOAD_COMMAND_PACKET_COUNT;

                MainForm.HIDCommandSet = true;

                return true;
            }


            {
                log.Info("MK4 Command - Force end download (command in progress = " + ComPort.mk4Command.ToString() + ")");

                if (ComPort.mk4Command) return false;

                ComPort.mk4MessageLength = 1;
                ComPort.mk4CommandMessage[0] = MK4_BLE_COMMAND.BLE_COMMAND_BAND;
                ComPort.mk4CommandMessage[1] = MK4_BAND_COMMAND.COMMAND_END_DOWNLOAD;
                ComPort.mk4CommandMessage[2] = 0; //command delay
                ComPort.mk4CommandMessage[3] = 0; // number of test (0=indefinite)
                ComPort.mk4Command = true;
                ComPort.peerAddress = peerAddress;

                return true;
            }

        }



    }






}
