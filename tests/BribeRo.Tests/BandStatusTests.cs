/*
 * The dock status job: one status cycle as the MK4 dock sends it over USB HID (the header report,
 * then 50 reports of two 25-byte band entries) handed to DockParseHID, the band list that
 * ParseBandStatus makes of it, and the bay tiles that MainForm.ComputeBandTiles draws from that.
 */
using windowsClubProject;
using windowsClubProject.Properties;
using Xunit;

namespace BribeRo.Tests;

/// <summary>One band entry: the last byte of its address, mode, band id and the raw battery and power bytes.</summary>
public record DockEntry(byte Last, byte Mode, byte BandId, byte Battery, byte Power);

public static class DockCycle
{
    public static byte[] Peer(byte last) => [0xC0, 0xFF, 0xEE, 0x00, 0x01, last];

    /// <summary>Sends one status cycle through DockParseHID; returns the band list it published.</summary>
    public static List<BandData> Send(params DockEntry[] bands)
    {
        Settings.Default.activateFilter = false;   // keep every dock number's bands
        var report = new byte[65];
        report[1] = HIDReports.DOCK_CONNECT_STATUS_1;
        // Dock header: address, band count, bays on, supply 4970 (12 V) and current low byte
        // first, version 40, no download blocks, duty 70, connection state 0, PWM 1.
        byte[] header = [0xD0, 0xC1, 0, 0, 0, 1, (byte)bands.Length, 1, 0x6A, 0x13, 0, 0, 40, 0, 0, 0, 0, 70, 0, 1];
        header.CopyTo(report, 2);
        DockParseHID.ParseRecievedHIDPacket(report);

        var entries = new byte[100 * 25];
        for (int i = 0; i < 100; i++) entries[i * 25 + 8] = 255;   // age 255: no band
        for (int i = 0; i < bands.Length; i++)
        {
            int o = i * 25;
            Peer(bands[i].Last).CopyTo(entries, o);
            entries[o + 8] = 1;                  // heard 1 tick ago
            entries[o + 9] = bands[i].Power;
            entries[o + 10] = bands[i].Battery;
            entries[o + 11] = bands[i].Mode;
            entries[o + 12] = bands[i].BandId;
            entries[o + 13] = 2;                 // dock number
            entries[o + 16] = 0x80;              // BIT: not charging, not downloading
            entries[o + 24] = 33;                // firmware version
        }
        for (int r = 0; r < 50; r++)
        {
            report = new byte[65];
            report[1] = HIDReports.DOCK_CONNECT_STATUS_2;
            Array.Copy(entries, r * 50, report, 2, 50);
            DockParseHID.ParseRecievedHIDPacket(report);
        }
        return ParseBandStatus.publicBSD;
    }
}

[Collection("core")]
public class BandStatusTests
{
    [Fact]
    public void StatusCycleGivesTheBandListAndItsTiles()
    {
        Settings.Default.dockLegacyMode = "MK4";
        ParseBandStatus.blockedBands = [new BlockedBand { ID = BitConverter.ToString(DockCycle.Peer(3)), inWarranty = 1 }];
        try
        {
            var bands = DockCycle.Send(
                new DockEntry(1, 1, 11, 200, 180),    // active
                new DockEntry(3, 0, 13, 200, 180));   // blocked by the host, in warranty

            Assert.Equal(12.0, DockStatus.dockVoltage, 1);
            Assert.Equal([11, 13], bands.Select(b => (int)b.bandID));
            Assert.Equal([1, 7], bands.Select(b => (int)b.mode));
            Assert.Equal(4.106, bands[0].battery, 3);
            Assert.Equal(5.0625, bands[0].power, 4);
            Assert.Equal("C0-FF-EE-00-01-03", BitConverter.ToString(bands[1].peerAddress));

            var frame = MainForm.ComputeBandTiles(bands);
            Assert.Equal(["2 11 1", "6 13 2", "0  0"],
                frame.Tiles.Take(3).Select(t => $"{t.ImageIndex} {t.Text} {t.Band}"));
            Assert.Equal(10, frame.Tiles.Length);
            Assert.False(frame.ShowProgress);
        }
        finally { ParseBandStatus.blockedBands = []; }
    }
}
