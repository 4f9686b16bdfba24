/*
 * MK3 band modes that decide whether a downloaded session can be moved on without anyone at the
 * screen (FinishedDownloads.Mk3ReadyToMove).
 */
namespace windowsClubProject
{
    public enum TimingMode
    {
        // SWIM_DOWNLOAD is mode 5, a finished download; SWIM_SWIMMER is mode 1, the band back on
        // the dock and available once its download is done.
        SWIM_SWIMMER = 1,
        SWIM_DOWNLOAD = 5
    }
}
