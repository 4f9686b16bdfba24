/*
 * Runs the service's update loop. Run wakes once a minute and picks a requested install, a
 * scheduled install inside the night window, or an hourly look that never installs. Check reads
 * the channel and installed version, obeys an administrator policy and fetches the channel's JSON
 * feed. When a newer version may be installed, Install downloads it, checks its SHA-256 and
 * signature, and runs msiexec silently. Each outcome goes to a JSON status file and the log. The
 * install is recorded in the status before msiexec starts, so Startup can later tell whether it
 * took and restart the app.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using BribeRo.Updates;

namespace BribeRo.Updater;

// Keeps the installed program current: checks the update feed, and installs
// a newer version at night or when asked.
sealed class UpdateRunner
{
    /// <summary>
    /// Inside the two-hour window this allows about four install attempts.
    /// </summary>
    static readonly TimeSpan InstallEvery = TimeSpan.FromMinutes(30);
    static readonly TimeSpan LookEvery = TimeSpan.FromHours(1);
    /// <summary>
    /// Once this passes, Install stops waiting for msiexec but leaves the process running.
    /// </summary>
    static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    readonly Action<string>? echo;
    /// <summary>
    /// The ten-minute timeout bounds the installer download; the feed read also has its own
    /// one-minute cancellation.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// MinValue makes the first loop pass count as overdue for both kinds of check.
    /// </summary>
    DateTime lastInstallCheck = DateTime.MinValue;
    DateTime lastLook = DateTime.MinValue;
    /// <summary>
    /// Set when a requested install can't proceed yet, so later passes retry it as a request even
    /// though the request file is already gone.
    /// </summary>
    bool pendingRequest;

    // A check that finds nothing and just waits says so once, not once a
    // minute for as long as the wait lasts.
    string? lastLogged;

    public UpdateRunner(Action<string>? echo)
    {
        this.echo = echo;
        // The user agent carries this assembly's version, or "0" when it has none.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"MELVIZA-Updater/{ThisVersion()}");
    }

    /// <summary>
    /// The request flag, channel text and busy marker all live in the shared data folder.
    /// </summary>
    string DataFolder => WindowsUpdates.DataFolder;
    string LogFile => Path.Combine(DataFolder, "Logs", "update.log");
    string RequestFile => Path.Combine(DataFolder, "update-requested");
    string ChannelFile => Path.Combine(DataFolder, "update-channel.txt");
    string BusyFile => Path.Combine(DataFolder, "band-downloading");

    // The loop the service runs: read the requests as they come, install only
    // within the pass window, and check once an hour to see there is anything.
    public void Run(CancellationToken stop)
    {
        try
        {
            // A failed start is logged but does not stop the loop.
            Startup();
        }
        catch (Exception ex)
        {
            Log($"updater could not start: {ex.Message}");
        }

        // Once, when the service starts.
        foreach (var line in SharedPcSetup.Apply()) Log(line);

        while (!stop.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.Now;
                // A request wins over the window, and the window wins over the hourly look.
                // Because Check resets lastLook on every pass, an install pass also postpones the
                // next look.
                if (TakeRequest() || pendingRequest)
                    Check(install: true, requested: true, stop);
                else if (InWindow(now) && now - lastInstallCheck >= InstallEvery)
                    Check(install: true, requested: false, stop);
                else if (now - lastLook >= LookEvery)
                    Check(install: false, requested: false, stop);
            }
            catch (Exception ex)
            {
                // The same failure repeating every minute is logged only once.
                LogOnce($"update check failed: {ex.Message}");
            }
            // WaitOne returns early when stop is signalled, so shutdown doesn't wait out the
            // minute.
            stop.WaitHandle.WaitOne(TimeSpan.FromMinutes(1));
        }
    }

    // The pass window: 23:00 until 01:00.
    public static bool InWindow(DateTime local) => local.Hour >= 23 || local.Hour < 1;

    // The update a previous pass launched: did it install? Settles the status
    // and starts the app again where it was closed.
    public void Startup()
    {
        // This runs first so the updater folder has its fixed permissions before a download lands
        // in it.
        SecureUpdaterFolder();
        var status = UpdaterStatus.Read(WindowsUpdates.StatusFile);
        // A null status or a missing Installing version means no install is outstanding.
        if (status?.Installing is null) return;

        var installed = InstalledVersion();
        // The versions are compared after ParseVersion rather than as text.
        if (WindowsUpdates.ParseVersion(installed) == WindowsUpdates.ParseVersion(status.Installing))
        {
            Log($"updated from {status.InstallingFrom} to {installed}");
            status.State = "up-to-date";
            status.Message = null;
        }
        else
        {
            Log($"update failed; still on {installed} ({status.Installing} did not install: " +
                @"see C:\ProgramData\MelvizaUpdater\msiexec.log)");
            status.State = "failed";
            status.Message = $"{status.Installing} did not install";
        }
        status.Installed = installed;
        // Clearing Installing keeps the next start from settling the same install again.
        status.Installing = null;
        status.InstallingFrom = null;
        RestartApp(status);
        WriteStatus(status);
    }

    // After an install, start the app again where it was.
    void RestartApp(UpdaterStatus status)
    {
        // These sessions were recorded by Install before msiexec closed the app.
        if (status.RestartSessions is not { Count: > 0 }) return;
        try
        {
            Log($"starting the app again: {AppRestart.Start(status.RestartSessions)}");
        }
        catch (Exception ex)
        {
            Log($"could not start the app again: {ex.Message}");
        }
        // Cleared whether or not the restart worked, so it is never retried; the caller writes the
        // status.
        status.RestartSessions = null;
    }

    // One pass: find the newest version on the channel, and if it is newer than
    // what is installed, install it. Install only from the window or a request.
    public void Check(bool install, bool requested, CancellationToken stop)
    {
        // The timestamps are set before any early return, so a failed or offline check still waits
        // its full interval. The request is consumed here, and the paths that must retry set
        // pendingRequest again.
        var now = DateTime.Now;
        lastLook = now;
        if (install) lastInstallCheck = now;
        if (requested) pendingRequest = false;

        var channel = WindowsUpdates.ParseChannel(ReadText(ChannelFile));
        var installed = InstalledVersion();
        // Each pass starts a fresh status, so older fields such as Installing or RestartSessions
        // are not carried over.
        var status = new UpdaterStatus { Checked = DateTime.UtcNow, Channel = channel, Installed = installed };

        // The administrator's word: updates may be turned off.
        if (TurnedOffByPolicy())
        {
            status.State = "disabled";
            status.Message = "turned off by the PC's administrator";
            WriteStatus(status);
            var turnedOff = $"automatic updates are turned off on this PC by its administrator; still on {installed}";
            // A requested check always logs its outcome, even a repeated one; scheduled checks log
            // only changes.
            if (requested) Log(turnedOff);
            else LogOnce(turnedOff);
            return;
        }

        BribeRo.Updates.ChannelFile feed;
        try
        {
            using var hangUp = CancellationTokenSource.CreateLinkedTokenSource(stop);
            hangUp.CancelAfter(TimeSpan.FromMinutes(1));
            // Feed always ends in a slash, so a channel "beta" reads beta.json under the base. The
            // linked token ends the read on service stop or after one minute.
            var json = http.GetStringAsync($"{Feed}{channel}.json", hangUp.Token).GetAwaiter().GetResult();
            feed = WindowsUpdates.ParseChannelFile(json);
        }
        catch (Exception ex)
        {
            // Any failure here is reported as offline, whether a network error, a timeout or a
            // feed that ParseChannelFile rejects.
            status.State = "offline";
            status.Message = ex.Message;
            WriteStatus(status);
            var offlineLine = $"could not read the update repository (no internet?); still on {installed}";
            if (requested) Log($"{offlineLine} ({ex.Message})");
            else LogOnce(offlineLine);
            return;
        }

        status.Available = feed.Version;
        if (!WindowsUpdates.IsNewer(feed.Version, installed))
        {
            status.State = "up-to-date";
            WriteStatus(status);
            var upToDateLine = $"up to date ({installed}, {channel} channel)";
            if (requested) Log(upToDateLine);
            else LogOnce(upToDateLine);
            return;
        }

        if (!install)
        {
            status.State = "update-available";
            WriteStatus(status);
            LogOnce($"{feed.Version} is available on the {channel} channel (installed {installed})");
            return;
        }

        // Only a request is remembered; a scheduled pass simply tries again at its next 30-minute
        // slot.
        if (BandDownloading())
        {
            pendingRequest |= requested;
            status.State = "waiting";
            status.Message = "a band is downloading";
            WriteStatus(status);
            LogOnce($"waiting for the band download to finish before installing {feed.Version}");
            return;
        }

        Install(feed, channel, installed, status, stop);
    }

    void Install(BribeRo.Updates.ChannelFile feed, string channel, string? installed,
                 UpdaterStatus status, CancellationToken stop)
    {
        // The file name carries the parsed version, and Download replaces any earlier copy at the
        // same path.
        var msi = Path.Combine(SecureUpdaterFolder(), $"bribero_{WindowsUpdates.ParseVersion(feed.Version)}.msi");
        try
        {
            Download($"{Feed}{feed.File}", msi, stop);

            using (var file = File.OpenRead(msi))
            {
                // The hex digest is uppercase, so it is compared ignoring case against the feed's
                // value.
                var digest = Convert.ToHexString(SHA256.HashData(file));
                if (!string.Equals(digest, feed.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the download doesn't match the feed's SHA-256");
            }

            // The signature is checked only after the hash matches.
            var problem = Signature.Problem(msi, "MELRITO LIMITED");
            if (problem is not null)
                throw new InvalidDataException(problem);
        }
        catch (Exception ex) when (!stop.IsCancellationRequested)
        {
            // A rejected or partial download is deleted so it is never installed.
            TryDelete(msi);
            status.State = "failed";
            status.Message = $"{feed.Version}: {ex.Message}";
            WriteStatus(status);
            Log($"update failed; still on {installed} ({feed.Version}: {ex.Message})");
            return;
        }

        status.State = "installing";
        status.Installing = feed.Version;
        status.InstallingFrom = installed;
        // Written before msiexec runs, so if the service stops mid-install, Startup settles the
        // outcome on the next start.
        status.RestartSessions = AppRestart.OpenSessions();
        WriteStatus(status);
        Log($"installing {feed.Version} from the {channel} channel (the app closes and starts again)");

        // Holding the verified file open keeps it from being changed while
        // msiexec installs it.
        using var lockHeld = new FileStream(msi, FileMode.Open, FileAccess.Read, FileShare.Read);
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each element is a separate argument, so paths with spaces need no manual quoting. The
        // switches install silently, suppress any reboot and write a verbose log.
        foreach (var argument in new[] { "/i", msi, "/qn", "/norestart", "/l*v",
            Path.Combine(WindowsUpdates.UpdaterFolder, "msiexec.log") })
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        var deadline = DateTime.UtcNow + InstallTimeout;
        // Polling once a second lets the loop notice a stop or the deadline.
        while (!process.WaitForExit(1000))
        {
            // Returning here leaves the status as "installing" for Startup to settle later.
            if (stop.IsCancellationRequested) return;
            if (DateTime.UtcNow > deadline)
            {
                Log("msiexec is still running after 30 minutes; leaving it");
                return;
            }
        }

        var code = process.ExitCode;
        // The lock is released before the file can be deleted.
        lockHeld.Dispose();

        if (code == 1618)   // another installation is running; retry soon
        {
            // This is set even on a scheduled pass, so the next minute retries the install as a
            // request.
            pendingRequest = true;
            status.State = "waiting";
            status.Message = "another installation is in progress";
            status.Installing = null;
            status.InstallingFrom = null;
            RestartApp(status);
            WriteStatus(status);
            LogOnce($"waiting for another installation to finish before installing {feed.Version}");
            return;
        }

        // msiexec reports success as 0, or 3010 when a reboot is needed; /norestart keeps it from
        // rebooting.
        if (code is 0 or 3010)
        {
            // Installed: settle the status now.
            Startup();
            TryDelete(msi);
        }
        else
        {
            status.State = "failed";
            status.Message = $"{feed.Version}: msiexec error {code}";
            status.Installing = null;
            status.InstallingFrom = null;
            RestartApp(status);
            WriteStatus(status);
            Log($"update failed; still on {InstalledVersion()} (msiexec error {code}, " +
                @"see C:\ProgramData\MelvizaUpdater\msiexec.log)");
        }
    }

    // Downloads to a partial file and replaces the target only when complete.
    void Download(string url, string path, CancellationToken stop)
    {
        var part = path + ".part";
        // The leftover is removed first because FileMode.CreateNew fails if the file already
        // exists.
        TryDelete(part);

        // The linked token ends the body copy on service stop or once the client's timeout has
        // passed, as headers-read responses leave the body outside that timeout.
        using (var hangUp = CancellationTokenSource.CreateLinkedTokenSource(stop))
        using (var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stop)
                                  .GetAwaiter().GetResult())
        {
            hangUp.CancelAfter(http.Timeout);
            // A non-success HTTP status throws, and Install's handler turns that into a failed
            // status.
            response.EnsureSuccessStatusCode();
            using (var network = response.Content.ReadAsStream(stop))
            using (var target = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                network.CopyToAsync(target, hangUp.Token).GetAwaiter().GetResult();
        }

        // File.Move without overwrite needs the target to be absent.
        TryDelete(path);
        File.Move(part, path);
    }

    // The update URL, but a FeedUrl registry value redirects it without a new
    // build. A test feed is the one use, logged whenever it is in force.
    string Feed
    {
        get
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\melriTo Limited\MELVIZA Updater");
                if (key?.GetValue("FeedUrl") as string is { } custom
                    && Uri.TryCreate(custom.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    // Feed is read for every request, and LogOnce keeps back-to-back uses from
                    // repeating this line.
                    LogOnce($@"using the test feed {uri} (registry SOFTWARE\melriTo Limited\MELVIZA Updater)");
                    return uri.ToString();
                }
            }
            catch
            {
                // no key: the default feed
            }
            return "https://static.melviza.example/club-windows/";
        }
    }

    bool TakeRequest()
    {
        // The file's existence is the whole request; its content is never read. If the delete
        // fails, the request repeats every minute.
        if (!File.Exists(RequestFile)) return false;
        TryDelete(RequestFile);
        return true;
    }

    bool BandDownloading()
    {
        try
        {
            // A marker counts only while its last write is younger than BusyFresh, so a stale
            // marker stops blocking installs.
            return File.Exists(BusyFile)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(BusyFile) < WindowsUpdates.BusyFresh;
        }
        catch
        {
            // A marker that can't be read counts as no download in progress.
            return false;
        }
    }

    // The administrator's switch: HKLM policy value AutoUpdate = 0 turns
    // automatic updates off.
    static bool TurnedOffByPolicy()
    {
        using var policy = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Policies\melriTo\Club MELVIZA");
        // Only an integer (DWORD) value of 0 turns updates off. A missing key, a missing value,
        // any other number or a string leaves them on.
        return policy?.GetValue("AutoUpdate") is int value && value == 0;
    }

    // What is installed now: the program's own note of it in the registry, or
    // else the installed file's version.
    public static string? InstalledVersion()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\melriTo Limited\MELVIZA Docking Station");
            // The registry value is used only if ParseVersion accepts it.
            if (key?.GetValue("Version") as string is { } version
                && WindowsUpdates.ParseVersion(version) is not null)
                return version;
        }
        catch
        {
            // fall through to the file
        }

        var exe = Path.Combine(AppContext.BaseDirectory, "BribeRo.App.exe");
        // The product version can still be null, which callers log and store as it is.
        return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion : null;
    }

    static string ThisVersion() =>
        typeof(UpdateRunner).Assembly.GetName().Version?.ToString() ?? "0";

    // The updater's folder: SYSTEM and Administrators in full control, Users
    // reading, downloads and logs included. One owned by another account is
    // replaced; otherwise its permissions are reset.
    static string SecureUpdaterFolder()
    {
        var folder = WindowsUpdates.UpdaterFolder;

        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        // Only SYSTEM or Administrators may own an existing folder.
        if (Directory.Exists(folder))
        {
            var owner = new DirectoryInfo(folder).GetAccessControl().GetOwner(typeof(SecurityIdentifier));
            if (!system.Equals(owner) && !admins.Equals(owner))
                Directory.Delete(folder, recursive: true);
        }

        var security = new DirectorySecurity();
        // Protection drops every rule inherited from the parent, so only the three rules below
        // apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Every subfolder and file created inside inherits these rules.
        const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, all, PropagationFlags.None, AccessControlType.Allow));
        security.SetOwner(admins);

        // A new folder is created with its security already in place.
        if (!Directory.Exists(folder)) new DirectoryInfo(folder).Create(security);
        else new DirectoryInfo(folder).SetAccessControl(security);
        return folder;
    }

    static void WriteStatus(UpdaterStatus status)
    {
        try
        {
            var path = WindowsUpdates.StatusFile;
            // Writing to a temporary file and then moving it over the original means readers see
            // either the old or the new complete file.
            File.WriteAllText(path + ".tmp",
                System.Text.Json.JsonSerializer.Serialize(status, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch
        {
            // The log is the explanation; the status file is a convenience.
        }
    }

    void LogOnce(string line)
    {
        // Only the single last line is remembered, so the sequence A, B, A logs A twice.
        if (line == lastLogged) return;
        Log(line);
    }

    void Log(string line)
    {
        // Log sets lastLogged too, so a line just written by Log is not repeated by a following
        // LogOnce.
        lastLogged = line;
        echo?.Invoke(line);
        try
        {
            // The Logs folder is recreated on demand if it was removed.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch
        {
            // logging never fails the check
        }
    }

    static string? ReadText(string path)
    {
        // A missing or unreadable file both give null.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch
        {
            // leftover partial files are cleaned up next time
        }
    }
}
