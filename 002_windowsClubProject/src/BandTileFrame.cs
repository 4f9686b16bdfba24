/*
 * Everything the main screen draws for the bays in one pass: the tiles, and the download progress
 * bar shown while a band downloads. MainForm.ComputeBandTiles builds it from the band list.
 */
namespace windowsClubProject
{
    public class BandTileFrame
    {
        public BandTile[] Tiles;
        public bool ShowProgress;
        /// <summary>0 to 100; unused while ProgressIndeterminate is set.</summary>
        public int ProgressPercent;
        public bool ProgressIndeterminate;
    }
}
