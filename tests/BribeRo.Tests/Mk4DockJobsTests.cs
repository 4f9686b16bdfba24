/*
 * The MK4 dock's jobs, each through the program's own threads (MainForm's HID monitor and
 * read/write threads, the swipe, download and card reader threads) with the dock and card reader
 * stand-ins of stubs/Devices as the outside world.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using windowsClubProject;
using windowsClubProject.Properties;
using windowsClubProject.ResxFiles;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public class Mk4DockJobsTests : IClassFixture<Mk4DockRig>
{
    [Fact]
    public void DockIsFoundAndItsIconsTurnConnected()
    {
        using (var dock = Mk4DockRig.StartDock())
        {
            Assert.Equal(1, MainForm.LastPowerImage);                       // 12 V from the dock
            Assert.Equal("D0-C4-00-00-00-01", BitConverter.ToString(DockStatus.dockPeerAddress));
        }
        Assert.Equal(0, MainForm.LastDockImage);
    }

    [Fact]
    public void BandTilesShowTheBaysAndAClickedTileHighlightsItsBand()
    {
        using var dock = Mk4DockRig.StartDock("--bands", "1:41");
        dock.Send("dock 2 42 0 3.6");                                       // battery below 3.7 V
        Drive.Until(() => ParseBandStatus.publicBSD.Count == 2, 5, "two bands listed");

        var frame = MainForm.ComputeBandTiles(ParseBandStatus.publicBSD);

        Assert.Equal((1, "41"), (frame.Tiles[0].ImageIndex, frame.Tiles[0].Text));    // green tick
        Assert.Equal((7, "42"), (frame.Tiles[1].ImageIndex, frame.Tiles[1].Text));    // low battery
        Assert.Equal(0, frame.Tiles[2].ImageIndex);
        MainForm.BandClicked(2, out _);
        Drive.Until(() => dock.Send("state").Contains("band42:bay=2,mode=0,used=0,pages=0,title=,last=highlight"), 3, "the highlight at the band");
    }

    [Theory]
    [InlineData("reader", 51)]
    [InlineData("keyboard", 61)]
    [InlineData("reader", 114, "42", "")]                                  // the card holds its prefix or postfix text too
    [InlineData("keyboard", 124, "", "77")]
    public void SwipeActivatesTheBestBandWritesItsRowAndSaysWhichBandToTake(string input, int id, string prefix = "", string postfix = "")
    {
        // Bands used 5 and 2 times, and an unused one below the battery wanted for it: the band
        // used least with a good battery is the one to take.
        using var dock = Mk4DockRig.StartDock();
        dock.Send($"dock 1 {id} 5");
        dock.Send($"dock 2 {id + 1} 2");
        dock.Send($"dock 3 {id + 2} 0 3.8");
        Drive.Until(() => ParseBandStatus.publicBSD.Count == 3, 5, "three bands listed");
        string card = "77" + id + "0042";

        var s = Settings.Default;
        (s.card_Prefix, s.card_Postfix, s.strip_Prefix, s.strip_Postfix) = (prefix, postfix, true, true);
        try
        {
            Swipe(input, prefix + card + postfix);
            Drive.Until(() => Row(card) != null, 25, "the session row");
        }
        finally { (s.card_Prefix, s.card_Postfix, s.strip_Prefix, s.strip_Postfix) = ("", "", false, false); }
        string peer = "C4-4D-4B-00-00-" + (id + 1).ToString("X2");
        Assert.Equal(("Band Activated OK", $"{peer}:{id + 1}:40:2"), Row(card));
        Assert.Contains(Mk4DockRig.InfoLabels, t => t.StartsWith(GlobalStrings.TakeActiveBandText.TrimEnd('.', ' ') + ": " + (id + 1)) && t.Contains(card));
        Assert.Contains($"band{id + 1}:bay=2,mode=1,used=2,pages=0,title={Settings.Default.pool_ID}222S{card},", dock.Send("state"));
    }

    [Fact]
    public void BandBackWithItsSwimIsDownloadedMovedToUploadAndPickedUpByTheUploader()
    {
        Drive.UploadsFinished();                                            // the uploader's first file is this swim
        using var dock = Mk4DockRig.StartDock("--bands", "4:71");
        Drive.Until(() => ParseBandStatus.publicBSD.Count == 1, 5, "the band listed");
        string card = "880071";
        Swipe("reader", card);
        Drive.Until(() => Row(card) != null, 25, "the activation");
        dock.Send("lift 4");
        dock.Send("finish 4 6");                                            // six lengths swum

        string peer = "C4-4D-4B-00-00-47";
        string uploaded = Path.Combine(AppPaths.Upload, peer + "_0.bin");   // first use
        // Downloads wait 20 s after an activation (HIDPauseDownload).
        Drive.Until(() => File.Exists(uploaded), 30, "the swim in Upload/");
        Assert.False(File.Exists(Path.Combine(AppPaths.Download, peer + ".bin")));
        Assert.False(File.Exists(Path.Combine(AppPaths.Download, peer + "meta.bin")));
        var swim = File.ReadAllBytes(uploaded);
        Assert.Equal(256 * 240, swim.Length);
        Assert.Equal(Settings.Default.pool_ID + "222S" + card, System.Text.Encoding.ASCII.GetString(swim, 18, 50).TrimEnd('\0'));
        Assert.Contains("band71:bay=4,mode=0,used=1,pages=0", dock.Send("state"));
        Assert.Equal(("Band Redocked", peer + ":71:40:0"), Row(card));

        using (Drive.Offline())
        using (Mk4DockRig.StartUploader())
            Drive.Until(() => Uploader.MK4binFileToUpload == AppPaths.Root + "/Upload/" + peer + "_0.bin", 12, "the uploader taking the swim");
        File.Delete(uploaded);                                              // its failed upload left it here
    }

    [Fact]
    public void SettingsWindowDockControlsReachTheDock()
    {
        using var dock = Mk4DockRig.StartDock("--slave", "hidraw1", "--bands", "5:81");
        Drive.Until(() => MainForm.HIDAttachedStateSlave && ParseBandStatus.publicBSD.Count == 1, 5, "the slave and the band");

        MainForm.ResetDocks();                                              // "Dock Reset"
        Drive.Until(() => dock.State("resets") == "1" && dock.State("slave:resets") == "1", 3, "both towers reset");
        lock (typeof(MainForm).GetField("masterLock", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!)
        {
            Thread.Sleep(100);                                              // the master's next packet made up, the device busy
            MainForm.HIDDockDFU = true;                                     // "Dock DFU"
            Thread.Sleep(300);                                              // the second tower's loop passes every 100 ms
        }
        Drive.Until(() => dock.State("dfu") == "1", 3, "the DFU at the master");
        Assert.Equal("0", dock.State("slave:dfu"));
        if (MainForm.HIDAttachedState) MainForm.HIDDockScanReset = true;    // "Dock Scan Reset"
        Drive.Until(() => dock.State("scanresets") == "1", 3, "the scan reset");
        if (MainForm.HIDAttachedState) MainForm.HIDBaysOff = true;          // "Bays Off"
        DockBays.baysOn = false;
        Drive.Until(() => (ComPort.bayState & 1) == 0 && ParseBandStatus.publicBSD.Count == 1 && ParseBandStatus.publicBSD[0].power == 0, 3, "the bays off");
        Assert.Equal("off", dock.State("bays"));
        if (MainForm.HIDAttachedState) MainForm.HIDBaysOn = true;           // "Bays On"
        DockBays.baysOn = true;
        Drive.Until(() => (ComPort.bayState & 1) == 1 && ParseBandStatus.publicBSD[0].power > 4.5, 3, "the bays on");
        byte[] peer = { 0xC4, 0x4D, 0x4B, 0x00, 0x00, 81 };
        Assert.True(DockCommandsMK4.ActivateBandMK4(peer, "Test Swipe", "2024/05/01 10:00:00"));     // "Test Swipe"
        Assert.False(DockCommandsMK4.ActivateBandMK4(peer, "Test Swipe", "2024/05/01 10:00:01"));    // clicked again at once
        Drive.Until(() => dock.Send("state").Contains("band81:bay=5,mode=1,used=0,pages=0,title=Test Swipe,"), 3, "the band activated");
    }

    [Fact]
    public void SecondTowerShowsOnTheSlaveIcons()
    {
        using (var dock = Mk4DockRig.StartDock("--slave", "hidraw1"))
        {
            Drive.Until(() => MainForm.LastSlaveDockImage == 2 && MainForm.LastSlavePowerImage == 1, 5, "the slave icons");
            Assert.Equal("D0-C4-00-00-00-02", BitConverter.ToString(DockStatusSlave.dockPeerAddress));
        }
        Assert.Equal(0, MainForm.LastSlaveDockImage);
    }

    /// <summary>A card at the reader stand-in, or typed at the main window followed by Enter.</summary>
    internal static void Swipe(string input, string card)
    {
        SwipeReceived.lastSwipeTime = DateTime.MinValue;                    // a swipe from an earlier test is not this member's
        Mk4DockRig.InfoLabels.Clear();                                      // the labels to look at are this swipe's
        if (input == "reader")
            Mk4DockRig.Reader.Send("swipe " + card);
        else
        {
            foreach (char c in card) MainForm.KeyboardChar(c);
            MainForm.KeyboardEnter();
        }
    }

    /// <summary>The swipe text and band id of the card's session row, or null.</summary>
    internal static (string, string)? Row(string card)
    {
        using var db = new SqliteConnection(Settings.Default.Database2ConnectionString);
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "SELECT swipe_text, band_id FROM session_data WHERE user_id = @card";
        command.Parameters.AddWithValue("@card", card);
        using var row = command.ExecuteReader();
        return row.Read() ? (row.GetString(0), row.GetString(1)) : null;
    }
}
