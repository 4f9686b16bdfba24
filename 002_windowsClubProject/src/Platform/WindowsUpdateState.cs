/*
 * Shares state with the update service through files under AppPaths.Root: a channel file read and
 * rewritten here, a request file that asks for a check, and a busy flag kept while a Band download
 * runs. The service's status file is read back through UpdaterStatus for the health report. When
 * the service is absent, the health values are empty and Status is null.
 */
namespace windowsClubProject.Platform;

/// <summary>
/// Reads and sets the MELVIZA Updater service's files - the update channel, the
/// "check now" request, the busy flag, and the status it reports.
/// </summary>
public static class WindowsUpdateState
{
    static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(WindowsUpdateState));

    /// <summary>Windows, and the updater present next to the program.</summary>
    public static bool ServiceInstalled =>
        OperatingSystem.IsWindows() &&
        File.Exists(Path.Combine(Application.StartupPath, "BribeRo.Updater.exe"));

    static string ChannelFile => Path.Combine(AppPaths.Root, "update-channel.txt");
    static string RequestFile => Path.Combine(AppPaths.Root, "update-requested");
    static string BusyFile => Path.Combine(AppPaths.Root, "band-downloading");

    /// <summary>
    /// Which release track this PC follows, read from the channel file under
    /// AppPaths.Root; "stable" if it cannot be read.
    /// </summary>
    public static string Channel
    {
        get
        {
            try
            {
                // A missing file passes null to ParseChannel, and any read or parse exception
                // gives stable.
                return BribeRo.Updates.WindowsUpdates.ParseChannel(
                    File.Exists(ChannelFile) ? File.ReadAllText(ChannelFile) : null);
            }
            catch { return "stable"; }
        }
    }

    /// <summary>Change the channel by writing the channel file.</summary>
    public static void SetChannel(string channel)
    {
        // The name is parsed before the OS check, so both the write and the already-set comparison
        // use the parsed form.
        channel = BribeRo.Updates.WindowsUpdates.ParseChannel(channel);
        if (!OperatingSystem.IsWindows())
        {
            log.Info("Update channel commands are for Windows; Ubuntu PCs update from the apt repository");
            return;
        }
        try
        {
            var old = Channel;
            File.WriteAllText(ChannelFile, channel + Environment.NewLine);
            log.Info(old == channel
                ? "Update channel is already " + channel
                : "Update channel changed from " + old + " to " + channel);
        }
        catch (Exception ex)
        {
            log.Info("Could not set the update channel: " + ex.Message);
        }
    }

    /// <summary>Ask the updater service to check now by writing a request file.</summary>
    public static bool RequestCheck()
    {
        try
        {
            // The content is a UTC round-trip timestamp; false tells the caller that no request
            // was placed.
            File.WriteAllText(RequestFile, DateTime.UtcNow.ToString("o"));
            return true;
        }
        catch (Exception ex)
        {
            log.Info("Could not ask the update service to check: " + ex.Message);
            return false;
        }
    }

    /// <summary>Set or clear the flag file that tells the updater service a Band
    /// download is in progress.</summary>
    public static void Check(bool downloading)
    {
        if (!ServiceInstalled) return;
        try
        {
            // Each call with true rewrites the flag with a new timestamp, and clearing is skipped
            // when the file is already gone.
            if (downloading)
                File.WriteAllText(BusyFile, DateTime.UtcNow.ToString("o"));
            else if (File.Exists(BusyFile))
                File.Delete(BusyFile);
        }
        catch (Exception ex)
        {
            // Failures go through LogLevels.InfoEvery with a fixed key and a one-hour interval
            // instead of straight to the log.
            LogLevels.InfoEvery(log, "update busy flag", TimeSpan.FromHours(1),
                "Could not update " + BusyFile + ": " + ex.Message);
        }
    }

    /// <summary>Last state from the service, or null if it is not installed.</summary>
    public static BribeRo.Updates.UpdaterStatus? Status =>
        ServiceInstalled ? BribeRo.Updates.UpdaterStatus.Read(BribeRo.Updates.WindowsUpdates.StatusFile) : null;

    /// <summary>The channel name shown in the PC health report.</summary>
    public static string HealthChannel => ServiceInstalled ? Channel : "";

    /// <summary>The updater's state for the PC health report.</summary>
    public static string HealthStatus
    {
        get
        {
            if (!ServiceInstalled) return "";
            var s = Status;
            if (s == null) return "no-report";
            // A status last checked more than three hours ago is reported as stale plus its state;
            // e.g. checked at 09:00 and read at 12:30 gives stale.
            if (s.Checked != null && DateTime.UtcNow - s.Checked.Value > TimeSpan.FromHours(3))
                return "stale " + s.State;
            // failed, waiting and offline get the message appended, and other states get Available
            // if it is set; Trim removes the leftover space, so failed with a null message gives
            // failed.
            return ((s.State ?? "") + ((s.State == "failed" || s.State == "waiting" || s.State == "offline") ? " " + s.Message : s.Available != null ? " " + s.Available : "")).Trim();
        }
    }
}
