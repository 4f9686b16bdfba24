/*
 * One recording wristband (MK4 mode 2 or 3) from a dock status block, with the nickname, display
 * mode and lengths it shows. ParseBandStatus collects these apart from the band list and only logs
 * them.
 */
namespace windowsClubProject
{
    public struct BandDataRecording
    {
        public byte[] peerAddress;
        public short txPower;
        public short rssi;
        public short age;
        public double battery;
        public short usage;
        public short mode;
        public short bandID;
        public string nickName;
        public short displayMode;
        public short lengths;
    }
}
