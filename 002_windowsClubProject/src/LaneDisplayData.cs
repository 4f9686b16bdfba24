/*
 * One lane display (MK4 mode 20 or more) from a dock status block, keyed by the address of the
 * relay it was heard through. ParseBandStatus keeps these apart from the band list, and the health
 * post reports them.
 */
namespace windowsClubProject
{
    public struct LaneDisplayData
    {
        public byte[] peerAddress;
        public byte[] peerAddressRelay;
        public short txPower;
        public short rssi;
        /// <summary>Local time in milliseconds when last heard.</summary>
        public long age;
        public short batteryVoltage;
        public short mode;
        public short systemVoltage;
        public short chargeCurrent;
        public short coilVoltage;
        public short SSRsetting;
        public short version;
        public short relayCount;
    }
}
