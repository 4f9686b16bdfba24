/*
 * The band list shown by the settings and band firmware views. ParseBandStatus hands on each
 * parsed MK4 band list through UpdateBandDisplay, which keeps a copy, because the parser clears
 * and refills its own list on every status block.
 */
using System.Collections.Generic;

namespace windowsClubProject
{
    public static class settingsEditor
    {
        public static List<BandData> BSD = new List<BandData>();

        public static void UpdateBandDisplay(List<BandData> bands)
        {
            BSD = new List<BandData>(bands);
        }
    }
}
