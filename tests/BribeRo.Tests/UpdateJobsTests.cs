/*
 * The app's update jobs on Linux, through the program's own code, with the update stand-ins of
 * stubs/Updates as the installed system and its apt repository: the notice of a newer version
 * (UpdateNotice), a check asked for by the user (CommonFunctions.checkForUpdates -> LinuxUpdater ->
 * melviza-update -> UpdateReport), and the restart once another version is installed beside the
 * app (UpdateRestart). Run with stubs/run-with-stand-ins.sh.
 */
using System.Collections.Concurrent;
using System.Reflection;
using windowsClubProject;
using windowsClubProject.Platform;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public class UpdateJobsTests
{
    // The update script runs with the app's environment (MELVIZA_DATA_DIR, TestDataRoot), so it
    // logs where the app looks.
    static readonly Version Running = Version.Parse(Settings.Default.productVersion);

    static string Later(int by) => $"{Running.Major}.{Running.Minor}.{Math.Max(Running.Build, 0) + by}";

    // The repository stand-in offers exactly these versions of the app's package.
    static void Offer(params string[] versions)
    {
        string pool = Environment.GetEnvironmentVariable("STANDINS_APT_POOL")
            ?? throw new InvalidOperationException("run the tests with stubs/run-with-stand-ins.sh");
        foreach (string file in Directory.GetFiles(pool)) File.Delete(file);
        foreach (string v in versions)
            File.WriteAllText(Path.Combine(pool, $"bribero_{v}_all.pkg"), $"Package: bribero\nVersion: {v}\nArchitecture: all\n");
    }

    static void CheckNotice()
    {
        // An hour later: the notice fetches the index at most hourly.
        typeof(UpdateNotice).GetField("nextCheck", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
        UpdateNotice.Check();
    }

    [Fact]
    public void NewerVersionOfferedShowsTheNoticeAndAnOlderOneClearsIt()
    {
        string newer = Later(1);
        try
        {
            // 0.9.9 is older than any build (1.0.0 on); the newest offered one counts.
            Offer("0.9.9", newer);
            CheckNotice();
            Assert.True(SpinWait.SpinUntil(() => UpdateNotice.NewerVersion == newer, 10000), "no notice of " + newer);

            // The running version in its long form is no newer version.
            Offer("0.9.9", Settings.Default.productVersion + ".0");
            CheckNotice();
            Assert.True(SpinWait.SpinUntil(() => UpdateNotice.NewerVersion == null, 10000), "still " + UpdateNotice.NewerVersion);
        }
        finally { Offer(); }
    }

    [Fact]
    public void CheckRunsTheUpdateScriptAndReportsWhatItLogged()
    {
        string offered = Later(2);
        var shown = new ConcurrentQueue<string>();
        var first = new System.Diagnostics.Stopwatch();
        Action<string, int> onLabel = (text, ms) => { first.Stop(); shown.Enqueue(text); };
        MainForm.InfoLabelRequested += onLabel;
        try
        {
            Offer(offered);
            first.Start();
            CommonFunctions.checkForUpdates();
            Assert.True(SpinWait.SpinUntil(() => shown.Contains($"Club MELVIZA {offered} installed"), 45000),
                "shown: " + string.Join(" | ", shown));
            // The label keeps what the click showed (the internet status text: 20 s) first.
            Assert.True(first.Elapsed > TimeSpan.FromSeconds(26), "shown after " + first.Elapsed);
            Assert.Contains(shown, s => s.StartsWith($"installing Club MELVIZA {offered} ("));
        }
        finally
        {
            MainForm.InfoLabelRequested -= onLabel;
            Offer();
        }
    }

    [Fact]
    public void VersionFileThatDiffersRestartsTheAppOnceNoBandIsDownloading()
    {
        string stamp = Path.Combine(windowsClubProject.Application.StartupPath, "VERSION");
        string restarts = Path.Combine(Directory.CreateTempSubdirectory("setsid-").FullName, "calls");
        string path = Environment.GetEnvironmentVariable("PATH")!;
        var shown = new ConcurrentQueue<string>();
        Action<string, int> onLabel = (text, ms) => shown.Enqueue(text);
        bool exiting = false;
        Action onExiting = () => exiting = true;
        MainForm.InfoLabelRequested += onLabel;
        windowsClubProject.Application.Exiting += onExiting;
        Environment.SetEnvironmentVariable("STANDINS_SETSID_LOG", restarts);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Environment.GetEnvironmentVariable("STANDINS_ROOT")!, "stubs", "Updates", "restart") + ":" + path);
        try
        {
            // The running version, in either form, is no other version.
            foreach (string same in new[] { Settings.Default.productVersion, Settings.Default.productVersion + ".0" })
            {
                File.WriteAllText(stamp, same + "\n");
                UpdateRestart.Check();
            }
            Assert.Empty(shown);

            File.WriteAllText(stamp, Later(1) + "\n");
            DownloadManager.currentlyDownloading = true;
            UpdateRestart.Check();
            Assert.Equal(new[] { UpdateRestart.WaitingText }, shown);
            Assert.False(exiting || File.Exists(restarts), "restarted during a band download");

            DownloadManager.currentlyDownloading = false;
            UpdateRestart.Check();
            Assert.True(exiting, "the app was not told to exit");
            // The stand-in ends each command it was given with a blank line.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(restarts) && File.ReadAllText(restarts).EndsWith("\n\n"), 5000), "no restart scheduled");
            Assert.Contains($"exec '{Environment.ProcessPath}'", File.ReadAllText(restarts));
        }
        finally
        {
            File.Delete(stamp);
            Directory.Delete(Path.GetDirectoryName(restarts)!, true);
            DownloadManager.currentlyDownloading = false;
            Environment.SetEnvironmentVariable("PATH", path);
            MainForm.InfoLabelRequested -= onLabel;
            windowsClubProject.Application.Exiting -= onExiting;
            // The restart told the core's worker loops to stop; later tests start them afresh.
            ProgramLoops.ReopenAfterExit();
        }
    }
}
