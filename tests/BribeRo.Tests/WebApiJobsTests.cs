/*
 * The web API jobs, each through the program's own classes with the web API stand-in
 * (stubs/WebApi) as the outside world: the program reaches it as its manual proxy on 127.0.0.1,
 * over TLS that it checks against the stand-in's authority (SSL_CERT_FILE, from setup.sh). Each
 * test starts its own stand-in with its own seed and reads the stand-in's state in-process. The dock
 * tests get a paid pool the same way (PaidPool).
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using WebApiStub;
using windowsClubProject;
using windowsClubProject.Platform;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, which these need because they share
/// Settings.Default and MainForm's static fields with the dock and update tests.
/// </summary>
[Collection("core")]
public sealed class WebApiJobsTests : IDisposable
{
    internal const string Pool = "42", PoolToken = "pool-42-token", HealthKey = "pool-42-health";
    /// <summary>
    /// The same six bytes as Dock; StartApi copies them into DockStatus.dockPeerAddress, and Dock
    /// is then expected as the health report's dock and inside the uploaded log's name.
    /// </summary>
    internal static readonly byte[] Peer = { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x42 };
    internal const string Dock = "AA-BB-CC-DD-EE-42";

    /// <summary>A pool seed; extra is more of the pool's JSON ("key": value, ...).</summary>
    internal static string Seed(string extra = "", string commands = "")
        => $$"""
        {"pools": [{"poolId": "{{Pool}}", "poolName": "Test Pool", "accessToken": "{{PoolToken}}", "healthPostApiKey": "{{HealthKey}}" {{extra}} }],
         "commands": [{{commands}}]}
        """;

    private StandInServer api;

    internal static StandInServer StartApi(string seed)
    {
        var api = StandInServer.Start(seed);
        Settings s = Settings.Default;
        s.pool_ID = Pool; s.access_Token = PoolToken; s.xAPIKey = HealthKey;
        s.dockToken = ""; s.dockSignInNeeded = false; s.dockAuthOnly = false;
        s.manualProxy = true; s.proxyServer = false; s.dockLegacyMode = "MK4";
        MainForm.proxyHost = "127.0.0.1"; MainForm.proxyPort = api.Port.ToString(); MainForm.proxyUsername = ""; MainForm.proxyPassword = "";
        // Marks the internet as up and the dock board as attached without checking either, so jobs
        // that test these flags go ahead.
        InternetTest.internetResult = true;
        MainForm.HIDAttachedState = true;
        Array.Copy(Peer, DockStatus.dockPeerAddress, 6);
        // Readies the core's data root and tables once for the whole process; later calls do
        // nothing.
        TestDataRoot.StartCore();
        return api;
    }

    public void Dispose()
    {
        api?.Dispose();
        // Puts back the flags that StartApi turned on; the proxy host and port stay, but
        // manualProxy is off.
        ApiStopped();
    }

    private static void ApiStopped()
    {
        Settings.Default.manualProxy = false;
        InternetTest.internetResult = false;
        MainForm.HIDAttachedState = false;
    }

    /// <summary>For the tests of jobs that a lapsed subscription stops: the pool's subscription paid
    /// for a year, as the program stores it from its own pool-config call to the stand-in (the
    /// seed, the tests' own, says paid). The dock's type stays as it was.</summary>
    internal static void PaidPool()
    {
        // StartApi sets the dock type to MK4, so the caller's type is saved here and put back
        // afterwards.
        string dockType = Settings.Default.dockLegacyMode;
        using (StartApi(Seed($$"""
            , "subscription": {"paid": true, "until": "{{DateTime.Today.AddYears(1):yyyy-MM-dd}}"}, "config": {"poolLengths": [25]}
            """)))
        {
            Assert.Equal(200, ApiConfig.ApiConfigAsync().Result);
        }
        ApiStopped();
        Settings.Default.dockLegacyMode = dockType;
    }

    /// <summary>Runs one of the program's job loops until done() or 20 s, then stops it.</summary>
    private static void RunLoop(ThreadStart loop, ManualResetEvent reset, Func<bool> done)
    {
        // Disposing the loops sets the loop's stop event, joins the thread for up to 30 s and
        // resets the event, so the loop can run again in a later test.
        using var loops = new ProgramLoops();
        loops.Start(loop, reset);
        var until = DateTime.UtcNow.AddSeconds(20);
        // Polls every 100 ms; running out of time does not fail here, and the test's asserts
        // decide.
        while (!done() && DateTime.UtcNow < until) { Thread.Sleep(100); }
    }

    private static long SwipePosted(long row)
    {
        using var db = new SqliteConnection(Settings.Default.Database2ConnectionString);
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT swipe_posted FROM session_data WHERE session_data_id = $id";
        command.Parameters.AddWithValue("$id", row);
        // Microsoft.Data.Sqlite returns an INTEGER column as Int64, hence the cast to long.
        return (long)command.ExecuteScalar();
    }

    /// <summary>Marks the session rows written so far posted, as the swipe post job leaves them.</summary>
    internal static void EarlierSwipesPosted()
    {
        using var db = new SqliteConnection(Settings.Default.Database2ConnectionString);
        db.Open();
        using var posted = db.CreateCommand();
        // No WHERE clause: every row in the table is marked, whoever wrote it.
        posted.CommandText = "UPDATE session_data SET swipe_posted = 1";
        posted.ExecuteNonQuery();
    }

    /// <summary>Writes a swipe row as the swipe job does, dated minutes ago; returns its id.</summary>
    private static long WriteSwipe(string card, int minutesAgo)
    {
        // Rows other tests left unposted would be posted first.
        EarlierSwipesPosted();
        string when = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy/MM/dd HH:mm:ss");
        DatabaseQueries.WriteSwipeToDatabase("Band Activated OK", 0, 3, "AA-BB-CC-00-00-07", 5, card, true, when, 7);
        // The key joins the serial with the 3, 5 and 7 passed above, "AA-BB-CC-00-00-07:3:5:7",
        // and gives back the id of the row just written.
        return DatabaseQueries.GetSessionDataID("AA-BB-CC-00-00-07:3:5:7");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InternetTestPassesOnlyWhenTheApiAnswers(bool reachable)
    {
        api = StartApi(Seed());
        if (!reachable)
        {
            // A proxy port that nothing listens on.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 makes the OS pick a free port; stopping the listener leaves that port closed,
            // so the program's calls through it fail.
            closed.Start();
            MainForm.proxyPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
        }
        // Starts the flag at the opposite of the expected result, so the assert shows that
        // CheckInternetState set it.
        InternetTest.internetResult = !reachable;
        InternetTest.CheckInternetState();
        Assert.Equal(reachable, InternetTest.internetResult);
    }

    [Fact]
    public void HealthPostIsAcceptedAndItsQueuedCommandTakesEffect()
    {
        api = StartApi(Seed(commands: $$"""{"dock": "{{Dock}}", "command": "updateexpiry2030-01-01", "requestor": "Admin"}"""));
        // An expiry different from the queued command's date, so the change can be seen.
        Settings.Default.serviceExpiryDate = new DateTime(2009, 9, 15);

        ApiHealthPost.NewHealthPost();

        Assert.Equal(new DateTime(2030, 1, 1), Settings.Default.serviceExpiryDate);
        lock (api.State)
        {
            Assert.Equal(Dock, Assert.Single(api.State.HealthReports).Dock);
            // The queued command was handed out with the health post's answer and is no longer
            // queued.
            Assert.Empty(api.State.Commands);
        }
    }

    [Theory]
    [InlineData("10001", "Alex", 5, 95)]
    [InlineData("55555", "New User", 0, 0)]
    [InlineData("55555", "New User", 0, 0, "20002")]
    public void SwipeUserLookupGivesTheLaneDisplay(string card, string name, short mode, short pace, string before = "")
    {
        api = StartApi(Seed("""
            , "users": [{"cardId": "10001", "userName": "Alexandra",
                         "laneDisplayConfig": {"displayName": "Alex", "displayMode": 7, "firstInput": 95}},
                        {"cardId": "20002", "laneDisplayConfig": {"displayName": "Sam", "challenge": {"chalName": "Mile", "chalCompleted": 3, "chalTotal": 64}}}]
            """));
        // A swipe by the user with a challenge comes first in the last case, so the packet check
        // below shows that nothing of theirs is left; the wait's result is not checked.
        if (before != "") { UserLookup.UserLookupAsync(before, 3).Wait(TimeSpan.FromSeconds(15)); }

        UserLookup.UserLookupAsync(card, 3).Wait(TimeSpan.FromSeconds(15));

        // The lane display packet pads the name with spaces; after its 25-byte header come no
        // challenge or plan (0xFF), whoever swiped before.
        Assert.Equal((name, mode, pace), (UserLookup.userName.TrimEnd(), UserLookup.displaySetup, UserLookup.targetPace));
        Assert.Equal(0xFF, DockCommandsMK4.laneDisplayPacket[25]);
    }

    [Fact]
    public void PostedSwipeIsMarkedPostedAndComesBackAmongTheActiveBands()
    {
        api = StartApi(Seed());
        long row = WriteSwipe("10001", 5);

        // Runs the swipe post loop until this row's swipe_posted becomes 1; the active-band call
        // then writes active_wristbands.json under the data root.
        RunLoop(SwipePosts.SwipePostThread, SwipePosts.SwipePostReset, () => SwipePosted(row) == 1);
        ApiActiveWristband.ApiActiveWristbandGET();

        Assert.Equal(1, SwipePosted(row));
        JsonNode band = Assert.Single(JsonNode.Parse(File.ReadAllText(Path.Combine(AppPaths.Root, "active_wristbands.json"))).AsArray());
        Assert.Equal(("42222S10001", "AA-BB-CC-00-00-07", "3"), ((string)band["userCardId"], (string)band["bandSerialNumber"], (string)band["bandDockNumber"]));
    }

    [Fact]
    public void SwipeRefusedByTheApiStaysUnposted()
    {
        api = StartApi(Seed());
        Settings.Default.access_Token = "not-the-pool-token";
        long row = WriteSwipe("10001", 5);
        // Set so that the loop's done test ends it only once the job has cleared the flag after
        // the refusal.
        SwipePosts.swipePostSuccess = true;

        RunLoop(SwipePosts.SwipePostThread, SwipePosts.SwipePostReset, () => api.State.Swipes.Count > 0 || !SwipePosts.swipePostSuccess);

        Assert.Equal(0, SwipePosted(row));
        Assert.Empty(api.State.Swipes);
    }

    [Fact]
    public void BlockedBandListReplacesTheTable()
    {
        api = StartApi(Seed("""
            , "wristbands": [{"serial": "AA-BB-CC-00-00-09", "state": "BLOCKED", "inWarranty": false},
                             {"serial": "AA-BB-CC-00-00-10", "state": "ACTIVE"}]
            """));
        DatabaseQueries.BlockBand("1000012301", true);

        ApiWristband.APIWristbandGet();

        var table = DatabaseQueries.UpdateBBTable();
        var row = Assert.Single(table.Rows.Cast<System.Data.DataRow>());
        // inWarranty false is stored as 0.
        Assert.Equal(("AA-BB-CC-00-00-09", 0L), ((string)row["blocked_band_id"], Convert.ToInt64(row["in_warranty"])));
    }

    [Theory]
    [InlineData(true, "2031-03-31", "direct_debit")]
    [InlineData(false, "2009-09-15", "purchase_order")]
    [InlineData(true, "2031-03-31", "direct_debit", "de-DE")]   // a PC with a comma decimal
    public void PoolConfigSetsTheSettings(bool paid, string expiry, string payment, string culture = null)
    {
        // Only the paid flag varies, so the unpaid row shows the expiry and payment type left as
        // they were and not taken from the seed.
        api = StartApi(Seed($$"""
            , "subscription": {"paid": {{(paid ? "true" : "false")}}, "until": "2031-03-31", "paymentType": "direct_debit"},
            "config": {"poolLengths": [25, 33.3], "supportEmail": "desk@pool.example", "enableMessageBox": true,
                       "activateFilter": true, "dockNumber": "3", "dutySetting": 7}
            """));
        Settings s = Settings.Default;
        // Start values that differ from the seed's config, so each assert shows that the config
        // call wrote them; xAPIKey is cleared and expected back from the pool's health key.
        s.access_Token = PoolToken; s.xAPIKey = ""; s.poolLength2 = 0; s.messageAreaEnabled = false; s.dockNumber = "2";

        System.Globalization.CultureInfo shown = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE a comma is the decimal sign, and the pool length 33.3 must still be read as
        // 33.3.
        if (culture != null) { System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(culture); }
        try { Assert.Equal(200, ApiConfig.ApiConfigAsync().Result); }
        finally { System.Globalization.CultureInfo.CurrentCulture = shown; }

        Assert.Equal((33.3, "desk@pool.example", true, "3", 7, HealthKey),
            (s.poolLength2, s.supportEmail, s.messageAreaEnabled, s.dockNumber, s.dutySetting, s.xAPIKey));
        Assert.Equal((DateTime.Parse(expiry), payment), (s.serviceExpiryDate, s.paymentType));
        // The values are saved to the settings file as well as held in memory.
        Assert.Contains("desk@pool.example", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LogUploadDeletesTheFileOnlyWhenTheApiTakesIt(bool accepted)
    {
        api = StartApi(Seed());
        if (!accepted) { Settings.Default.access_Token = "not-the-pool-token"; }
        // Clears older files so the uploader sees only this log.
        foreach (string old in Directory.GetFiles(AppPaths.UploadLogs)) { File.Delete(old); }
        string log = Path.Combine(AppPaths.UploadLogs, "dock_log.2030-01-02 03.log");
        File.WriteAllText(log, "log line one\nlog line two\n");
        LogfileUploader.adminRequestor = "Test Admin";
        LogfileUploader.postLogData = true;

        // Stops once the file is gone, after an accepted upload, or once postLogData is cleared,
        // after a refusal.
        RunLoop(LogfileUploader.LogfileUploaderThread, LogfileUploader.LogfileUploaderReset, () => !File.Exists(log) || !LogfileUploader.postLogData);

        Assert.Equal(!accepted, File.Exists(log));
        // A refusal stops the uploads until they are asked for again.
        if (!accepted) { Assert.False(LogfileUploader.postLogData); }
        LogfileUploader.postLogData = false;
        lock (api.State)
        {
            // Spaces, the dot and the hyphen in the time part become underscores and the extension
            // is dropped: "Test Admin" with "dock_log.2030-01-02 03.log" gives "Test_Admin_" +
            // Dock + "_dock_log_2030-01-02_03".
            Assert.Equal(accepted ? new[] { "Test_Admin_" + Dock + "_dock_log_2030-01-02_03" } : new string[0], api.State.Logs.Select(l => l.FileName));
        }
    }

    [Fact]
    public void SwimUploadMovesTheFileToPosted()
    {
        api = StartApi(Seed());
        Drive.UploadsFinished();                    // the uploader's first file is this swim
        // 2400 bytes counting 0 to 255 over and over, since the cast to byte wraps.
        byte[] swim = Enumerable.Range(0, 2400).Select(i => (byte)i).ToArray();
        string file = Path.Combine(AppPaths.Upload, "AA-BB-CC-00-00-07_6.bin");
        File.WriteAllBytes(file, swim);

        RunLoop(Uploader.UploaderThread, Uploader.UploaderReset, () => !File.Exists(file));

        Assert.Equal(swim, File.ReadAllBytes(Path.Combine(AppPaths.Posted, "AA-BB-CC-00-00-07_6.bin")));
        lock (api.State)
        {
            var received = api.State.Swims.Single(s => s.FileName == "AA-BB-CC-00-00-07_6.bin");
            Assert.Equal("CB08", received.BandModel);
            Assert.Equal(swim, received.Data);
        }
    }
}
