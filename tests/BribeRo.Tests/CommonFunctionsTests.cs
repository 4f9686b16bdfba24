/*
 * The shared helpers' rules that jobs rest on: the MK3 legacy band key, the meta file a download
 * resumes from, the power conversion at the threshold the bay tiles use, the state
 * and end-of-record texts of the health post and logs, the pool settings file written after a
 * change and read back at start, and the training plan block of the lane display packet.
 */
using System.Text;
using windowsClubProject;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

/// <summary>
/// Collection "core" has parallel runs turned off, and these tests change shared static state:
/// DownloadManager fields, Settings.Default and MainForm's proxy fields.
/// </summary>
[Collection("core")]
public class CommonFunctionsTests
{
    // Ten digits, which the Create Session box of the settings window splits back into serial
    // and band id and the band list cuts after the eighth.
    [Theory]
    [InlineData(300, 5, "1000030005")]
    public void LegacyIdSplitsBackIntoSerialAndBandId(int serial, short band, string id)
    {
        string made = CommonFunctions.GenerateLegacyID(serial, band);
        Assert.Equal(id, made);
        // For 300 and 5 the id is "1000" + "0300" + "05", so characters 4 to 7 give back 300 and
        // the last two give back 5.
        Assert.Equal(serial, Convert.ToInt16(made.Substring(4, 4)));
        Assert.Equal(band, Convert.ToInt16(made.Substring(8)));
    }

    [Fact]
    public void DownloadResumesFromTheMetaFileItsLastBlocksWrote()
    {
        AppPaths.EnsureFolders();
        DownloadManager.downloadPath = AppPaths.Download;
        byte[] peer = [0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F];
        string bin = Path.Combine(AppPaths.Download, "0A-0B-0C-0D-0E-0F.bin");
        // With no leftover file from an earlier run, the first check finds nothing to resume and
        // leaves both counters at 0.
        File.Delete(bin);
        try
        {
            DownloadManager.currentPeer = peer;
            DownloadManager.CheckForOpenBinFile();
            Assert.Equal((0, 0), (DownloadManager.P1, DownloadManager.P2));

            // With the end page at 40, page 9 is not the last one; after it is written, the meta
            // file holds 10, one past it.
            DownloadManager.currentEndP2 = 40;
            DownloadManager.P2 = 9;
            DownloadManager.currentlyDownloading = true;
            DownloadManager.ParseDownloadData(new byte[20 + 256 * 240], 20, 240, 256);
            DownloadManager.currentlyDownloading = false;
            // The counters are zeroed so the second check can only get 10 from the meta file.
            DownloadManager.P1 = DownloadManager.P2 = 0;

            DownloadManager.CheckForOpenBinFile();
            Assert.Equal((0, 10), (DownloadManager.P1, DownloadManager.P2));
            // One block written, 256 × 240 = 61440 bytes.
            Assert.Equal(256 * 240, new FileInfo(bin).Length);
        }
        finally
        {
            // The flag and counters are reset and both files deleted even when an assertion fails,
            // so later tests find no download to resume.
            DownloadManager.currentlyDownloading = false;
            DownloadManager.P1 = DownloadManager.P2 = 0;
            File.Delete(bin);
            File.Delete(Path.Combine(AppPaths.Download, "0A-0B-0C-0D-0E-0F" + "meta.bin"));
        }
    }

    // Power byte 159 is 4.47 V, below dockGoodThreshold 4.5 V.
    [Theory]
    [InlineData(200, 159, 8)]
    public void BatteryAndPowerBytesMeetTheTileThresholds(byte battery, byte power, int image)
    {
        Settings.Default.dockLegacyMode = "MK4";
        var bands = DockCycle.Send(new DockEntry(9, 0, 21, battery, power));
        Assert.Equal(image, MainForm.ComputeBandTiles(bands).Tiles[0].ImageIndex);
    }

    [Theory]
    [InlineData("MK4", 0, "Docked")]
    [InlineData("MK4", 8, "Blocked-OW")]
    [InlineData("MK4", 22, "Lane 22")]
    [InlineData("MK3", 3, "DataReady")]
    public void StateTextFollowsTheDockType(string dock, short mode, string text)
    {
        Settings.Default.dockLegacyMode = dock;
        // The same mode number gives different texts under MK3 and MK4, and the finally puts MK4
        // back for later tests.
        try { Assert.Equal(text, CommonFunctions.GetStateText(mode)); }
        finally { Settings.Default.dockLegacyMode = "MK4"; }
    }

    [Theory]
    [InlineData(6, "Redocked")]
    [InlineData(2, "2")]
    public void EndOfRecordTextNamesARedock(short eor, string text)
    {
        // Only 6 is named here; 2 comes back as its number's text.
        Assert.Equal(text, CommonFunctions.GetEORText(eor));
    }

    [Fact]
    public void ManualProxyIsWrittenToThePoolSettingsFileAndReadBackAtStart()
    {
        try
        {
            (MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword) = ("127.0.0.1", "3128", "club", "pa\"ss");
            CommonFunctions.updatePoolSettingsJson();
            // The fields are cleared so the assertion can pass only from what the file gave back.
            MainForm.proxyHost = MainForm.proxyPort = MainForm.proxyUsername = MainForm.proxyPassword = "";
            CommonFunctions.updateSettingsfromJSON();
            Assert.Equal(("127.0.0.1", "3128", "club", "pa\"ss"),
                (MainForm.proxyHost, MainForm.proxyPort, MainForm.proxyUsername, MainForm.proxyPassword));
        }
        finally { MainForm.proxyHost = MainForm.proxyPort = MainForm.proxyUsername = MainForm.proxyPassword = ""; }
    }

    [Fact]
    public void TrainingPlanSetsAreLaidOutAfterTheLaneDisplayHeader()
    {
        string plan = """
            {"planTitle":"Base week 3","planDifficultyLabel":"Easy","currentDay":"Day 2","totalDayDistance":"1200","poolLength":25,
             "sets":[{"section":"Warm up","pace":"Easy","strokeType":"Free","drillComment":"Long and smooth, breathe every third",
                      "targetPace":95,"restItvlMeters":-1,"restTimeSecs":20,"distanceInMeters":400},
                     {"section":"Main set drills","distanceInMeters":800,"restItvlMeters":100}]}
            """;
        // The plan JSON is sent as a quoted string inside laneDisplayConfig, so ParseJson reads
        // trainingPlan from a string value.
        UserLookup.ParseJson("{\"laneDisplayConfig\":{\"displayName\":\"Ann\",\"trainingPlan\":"
            + Newtonsoft.Json.JsonConvert.SerializeObject(plan) + "}}", "1234");
        UserLookup.StoreLaneDisplayConfig();

        byte[] p = DockCommandsMK4.laneDisplayPacket;
        // The plan block starts at byte 25; Text reads ASCII and Short reads a little-endian
        // 16-bit value.
        string Text(int at, int n) => Encoding.ASCII.GetString(p, 25 + at, n);
        int Short(int at) => p[25 + at] | p[26 + at] << 8;
        // The display name is padded with spaces to eight bytes.
        Assert.Equal("Ann     ", Encoding.ASCII.GetString(p, 6, 8));
        // poolLength 25 is stored as 250.
        Assert.Equal(250, Short(0));
        Assert.Equal("Base week 3         ", Text(2, 20));
        // first set at 22, 77 bytes each
        Assert.Equal("Warm up   Long and smooth, breathe every third    ", Text(22, 50));
        // Distance 400, then the rest interval of -1 stored as 0, then rest time 20 as a single
        // byte at 76.
        Assert.Equal((400, 0, 20), (Short(72), Short(74), (int)p[25 + 76]));
        Assert.Equal("Easy      ", Text(77, 10));
        Assert.Equal(95, Short(87));
        Assert.Equal("Free      ", Text(89, 10));
        // The second set starts at 22 + 77 = 99, and "Main set drills" is cut to 10 bytes.
        Assert.Equal("Main set d", Text(99, 10));
        // Its distance and rest interval sit at 99 + 50 and 99 + 52, as in the first set.
        Assert.Equal((800, 100), (Short(149), Short(151)));
    }
}
