/*
 * The MK3 dock jobs, through the program's own dock thread (ComPort.ComPortThread, as MainForm
 * starts it when the dock is not an MK4) and swipe thread, with the MK3 dock stand-in
 * (stubs/Devices/Mk3Dock.cs) on a serial port that the port search finds: the dock is found and its
 * band tiles show, a swipe activates a band, and a band back with its swim is downloaded page by
 * page into the upload folder under its session row.
 */
using System.Security.Cryptography;
using windowsClubProject;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public sealed class Mk3DockTests : IDisposable
{
    readonly DeviceStandIn dock;
    readonly string savedMode;
    readonly ProgramLoops loops = new();

    public Mk3DockTests()
    {
        TestDataRoot.StartCore();
        savedMode = Settings.Default.dockLegacyMode;
        Settings.Default.dockLegacyMode = "MK3";
        ParseBandStatus.ClearBands();
        ComPort.BSD = new List<BandData>();
        ComPort.activeBandPauseDownloadCount = 0;
        dock = DeviceStandIn.Start("mk3", "--node", "ttyUSB7", "--serial", "321");
    }

    public void Dispose()
    {
        loops.Dispose();
        ComPort.ClosePort();
        ComPort.dockType = ComPort.DOCKTYPE_NONE;
        dock.Dispose();
        Settings.Default.dockLegacyMode = savedMode;
    }

    [Fact]
    public void DockIsFoundAndItsBandsShowOnTheTiles()
    {
        dock.Send("dock 4101 7");
        dock.Send("dock 4102 9 120");
        loops.Start(ComPort.ComPortThread, ComPort.ComPortReset);

        Drive.Until(() => ParseBandStatus.publicBSD.Count == 2, 10, "both bands are listed");
        Assert.Equal((3, "/dev/ttyUSB7", 2), (ComPort.dockType, ComPort.dockPort, MainForm.LastDockImage));
        Assert.Equal(321, DockStatus.serial);
        var tiles = MainForm.ComputeBandTiles(ParseBandStatus.publicBSD).Tiles;
        // A band with a good battery shows ready (1), the one below the low-battery mark its battery image (7).
        Assert.Equal(("7", 1), (tiles[0].Text, tiles[0].ImageIndex));
        Assert.Equal(("9", 7), (tiles[1].Text, tiles[1].ImageIndex));

        // Clicking the first tile lights that band up; the dock takes the settings' channels.
        MainForm.BandClicked(1, out _);
        Drive.Until(() => dock.Send("band 4101").Contains("highlights=1"), 5, "the band is highlighted");
        Drive.Until(() => dock.Send("state").Contains($"dl={Settings.Default.dockLegacyDownloadChannel} rf={Settings.Default.dockLegacyCommsChannel}"), 5, "the channels are set");
    }

    [Fact]
    public void SwipeActivatesTheBestBand()
    {
        WebApiJobsTests.PaidPool();
        Settings.Default.pool_ID = "2101";
        SwipeReceived.lastSwipeTime = DateTime.MinValue;
        dock.Send("dock 4201 11");
        loops.Start(ComPort.ComPortThread, ComPort.ComPortReset);
        loops.Start(SwipeReceived.CheckSwipeThread, SwipeReceived.CheckSwipeReset);
        Drive.Until(() => ParseBandStatus.bestBand.peerAddress != null && ParseBandStatus.bestBand.bandID == 11, 10, "the band is offered");

        foreach (char c in "5551234") MainForm.KeyboardChar(c);
        MainForm.KeyboardEnter();

        Drive.Until(() => dock.Send("band 4201").Contains("mode=2"), 20, "the band is active");
        Drive.Until(() => SwipeReceived.bandIDToActivate == 0, 5, "the activation is confirmed");
        var row = DatabaseQueries.GetSessionDataTable().Select("band_id = '1000420111'").Single();
        Assert.Equal(("5551234", "Band Activated OK"), ((string)row["user_id"], (string)row["swipe_text"]));
    }

    [Fact]
    public void BandBackWithItsSwimIsDownloadedPageByPage()
    {
        dock.Send("dock 4301 12");
        DatabaseQueries.WriteSwipeToDatabase("Band Activated OK", 4301, 12, "00-00-00-00-00-00", 21, "5554301", false,
            DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss"), 0);
        int session = DatabaseQueries.GetSessionDataID("1000430112");
        loops.Start(ComPort.ComPortThread, ComPort.ComPortReset);
        Drive.Until(() => ParseBandStatus.publicBSD.Any(b => b.serial == 4301), 10, "the band is listed");

        // 40 s of swim is 9600 bytes, two pages; the first page to come breaks off and is asked for again.
        dock.Send("cut 1");
        var swim = dock.Send("finish 4301 40");
        string bin = Path.Combine(AppPaths.Upload, session + ".bin");
        Drive.Until(() => File.Exists(bin), 30, "the swim is in the upload folder");

        byte[] data = File.ReadAllBytes(bin);
        Assert.Equal(2 * 8192, data.Length);
        Assert.Contains("record=9600 sha256=" + Convert.ToHexString(SHA256.HashData(data.AsSpan(0, 9600))).ToLowerInvariant(), swim);
        Assert.All(data[9600..], b => Assert.Equal(0xFF, b));
        var row = DatabaseQueries.GetSessionDataTable().Select("session_data_id = " + session).Single();
        Assert.Equal((session.ToString(), "Band Downloaded"), ((string)row["bin_file"], (string)row["swipe_text"]));
        Assert.Contains("mode=1", dock.Send("band 4301"));
    }
}
