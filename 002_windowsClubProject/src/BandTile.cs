/*
 * One bay tile on the main screen as MainForm.ComputeBandTiles works it out: the band image to
 * show, the text over it and the 1-based position of its band in the band list (0 = no band).
 */
namespace windowsClubProject
{
    public class BandTile
    {
        /// <summary>Index into the band images.</summary>
        public int ImageIndex;
        public string Text;
        public int Band;
    }
}
