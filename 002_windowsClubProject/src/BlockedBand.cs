/*
 * Holds a band's ID text and a short warranty flag.
 */
namespace windowsClubProject
{
    public class BlockedBand
    {

        public string ID;
        public short inWarranty;
    }
}
