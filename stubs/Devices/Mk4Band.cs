/*
 * Part of the MK4 dock stand-in (Mk4Dock.cs): one wristband as the dock knows it. It sits in a bay
 * or is out swimming; its mode, id, use count and battery follow the commands the dock is sent,
 * it keeps what its activation carried (title, swipe time, pool length, name), and at the end of a
 * swim it holds its own record (SwimRecord.cs), which the dock sends to the program in 61440-byte
 * pages. Entry writes its 25-byte entry of the dock's status block.
 */
namespace DeviceStubs
{
    public sealed class Mk4Band
    {
        /// <summary>Bytes of record per download page (P2 step): 256 blocks of 240 bytes.</summary>
        public const int PageBytes = 256 * 240;

        public byte[] Peer;
        public byte Id;
        public int TimesUsed;
        public double Battery = 4.2;
        public byte Version = 40;
        /// <summary>The bay it sits in (1-based), 0 while out of the tower; HomeBay is the last bay it sat in.</summary>
        public int Bay, HomeBay;
        /// <summary>0 docked, 1 active, 2 recording (out of the tower), 4 end of record.</summary>
        public byte Mode;
        public byte Eor;
        public string Title = "", SwipeTime = "", Name = "";
        public int PoolLengthTenths;
        public byte DisplayMode;
        /// <summary>The swim record, whole pages, or null while there is none.</summary>
        public byte[] Record;
        /// <summary>True once every page of the record has gone to the program.</summary>
        public bool RecordSent;
        public string LastCommand = "";

        public int PageCount => Record == null ? 0 : Record.Length / PageBytes;

        /// <summary>The band's 25-byte status entry (band layout, or the recording layout while out swimming).</summary>
        public void Entry(byte[] block, int at, bool baysOn, byte dockNumber, bool downloading)
        {
            Array.Copy(Peer, 0, block, at, 6);
            block[at + 6] = 0;                              // tx power
            block[at + 7] = (byte)(sbyte)(-40 - Bay);       // RSSI
            block[at + 10] = BatteryRaw(Battery);
            block[at + 11] = Mode;
            block[at + 12] = Id;
            if (Mode == 2)
            {
                block[at + 8] = 5;                          // age
                block[at + 9] = (byte)TimesUsed;            // usage
                var nick = System.Text.Encoding.ASCII.GetBytes((Name + "    ")[..4]);
                Array.Copy(nick, 0, block, at + 13, 4);
                block[at + 17] = DisplayMode;
                block[at + 18] = 0;                         // lengths so far: not heard out of the tower
                return;
            }
            block[at + 8] = 1;                              // age
            // A band is charged (power on its coil) only while the bays are on.
            block[at + 9] = baysOn ? (byte)178 : (byte)0;   // 178 x 64 counts = 5.0 V
            block[at + 13] = dockNumber;
            block[at + 14] = 0;                             // frequency
            block[at + 15] = 0;
            block[at + 16] = (byte)((baysOn ? 0 : 0x80) | (downloading ? 0x40 : 0));
            block[at + 17] = 0;
            block[at + 18] = Eor;
            block[at + 19] = (byte)PageCount;
            block[at + 20] = (byte)(TimesUsed >> 8);
            block[at + 21] = (byte)TimesUsed;
            block[at + 22] = 101;                           // pressure, kPa
            block[at + 23] = 24;                            // temperature, C
            block[at + 24] = Version;
        }

        /// <summary>The battery byte: (ADC counts - 6143) / 16, counts = volts x 16384 x 0.5 / 3.6.</summary>
        public static byte BatteryRaw(double volts)
            => (byte)Math.Clamp((int)Math.Round((volts * 16384 * 0.5 / 3.6 - 6143) / 16), 0, 255);
    }
}
