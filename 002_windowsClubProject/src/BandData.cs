/*
 * One wristband as the dock reports it. ParseBandStatus fills it from an MK3 or MK4 status block,
 * and the bay tiles, activation, downloads, the settings views and the health post read it. It is
 * a struct: an empty BandData (peerAddress null) stands for no band, and BandData? for a band that
 * may not be found.
 */
namespace windowsClubProject
{
    public struct BandData
    {
        /// <summary>6-byte peer address; MK3 bands get six zero bytes.</summary>
        public byte[] peerAddress;
        public short txPower;
        public short rssi;
        /// <summary>MK4: the tower's age byte. MK3: local time in milliseconds when last heard.</summary>
        public long age;
        /// <summary>MK3 band serial; 0 on MK4.</summary>
        public int serial;
        public short bandID;
        /// <summary>Band state, or 7/8 when the host has blocked the band (9 on MK3 for a very low battery).</summary>
        public short mode;
        public short docked;
        /// <summary>MK4: volts. MK3: the raw battery byte.</summary>
        public double battery;
        public short EOR;
        public short RFQ;
        public short version;
        public double power;
        /// <summary>Local time in milliseconds when the band was activated; 0 when not active.</summary>
        public long activeTime;
        public short spare1;
        public short dockNumber;
        public short frequency;
        /// <summary>Built-in test bits.</summary>
        public byte BIT;
        public short p2Count;
        public short timesUsed;
        public double pressure;
        public double temperature;
    }
}
