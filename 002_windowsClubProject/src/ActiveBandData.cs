/*
 * One active wristband: the user it was activated for, the band and when. DatabaseQueries builds
 * the list from the session table (and the MK4 active wristband file) for the health post.
 */
namespace windowsClubProject
{
    public class ActiveBandData
    {
        public string user_id;
        public string band_id;
        public string date_created;
    }
}
