/*
 * Starts the platform's update program: WindowsUpdater asks the update service or runs
 * updater.exe, LinuxUpdater runs the melviza-update script. The mode is "check" (asked for by
 * someone, who is then shown the update report), "silent" (the nightly run) or "cleanup".
 */
namespace windowsClubProject.Platform
{
    public interface IUpdater
    {
        void Run(string mode);
    }
}
