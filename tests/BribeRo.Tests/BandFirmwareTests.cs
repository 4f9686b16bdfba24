/*
 * The band firmware job, through BandFirmwareUpdater as the Band Firmware tab drives it (scan, then
 * update the band picked from the scan) and the dongle stand-in (stubs/Devices/DongleStub.cs), which
 * the updater finds by its USB id in sysfs: a scan lists the band, a firmware zip in the nRF5 DFU
 * layout goes onto it and the band then advertises the new version; an update stopped part-way
 * carries on from the band's last whole object, and an object damaged on the air is sent again.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using windowsClubProject.Platform.BandFirmware;
using Xunit;

namespace BribeRo.Tests;

[Collection("core")]
public sealed class BandFirmwareTests : IDisposable
{
    const string Band = "D8:72:CF:59:EE:FA";
    readonly DeviceStandIn dongle = DeviceStandIn.Start("dongle", "--node", "ttyACM3", "--band", Band + "=12");
    readonly List<string> log = new();

    public void Dispose() => dongle.Dispose();

    [Fact]
    public void ScannedBandIsUpdatedAndAdvertisesItsNewVersion()
    {
        Assert.Equal("/dev/ttyACM3", BandFirmwareUpdater.FindDonglePort());
        var band = Scan().Last(b => b.Address.ToString() == Band);
        Assert.Equal(("Band v12", true), (band.Name, band.HasDfuService));

        var (firmware, image) = Package(13, 10000);
        long done = 0, total = -1;
        BandFirmwareUpdater.UpdateBand(band.Address, firmware, log.Add, (d, t) => (done, total) = (d, t), CancellationToken.None);

        Assert.Equal((10000L, 10000L), (done, total));
        Assert.Contains(Scan(), b => b.Address.ToString() == Band && b.Name == "Band v13");
        Assert.Contains("image=10000 sha256=" + Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant(), dongle.Send("state " + Band));
    }

    [Fact]
    public void StoppedUpdateCarriesOnFromTheBandsLastWholeObject()
    {
        var (firmware, image) = Package(14, 10000);
        var stop = new CancellationTokenSource();
        Assert.Throws<DfuCancelledException>(() => BandFirmwareUpdater.UpdateBand(DfuAddress.Parse(Band), firmware, log.Add,
            (done, _) => { if (done >= 4096) stop.Cancel(); }, stop.Token));

        // The band waits in its bootloader, as the tab's scan shows it (READY), and is updated from there.
        var ready = Scan().Last(b => b.InBootloader);
        Assert.Equal(DfuAddress.Parse(Band).Bootloader(), ready.Address);
        dongle.Send("corrupt " + Band + " 1");
        BandFirmwareUpdater.UpdateBand(ready.Address, firmware, log.Add, null, CancellationToken.None);

        Assert.Contains(log, l => l.StartsWith("Resuming at byte"));
        Assert.Contains(log, l => l.StartsWith("CRC mismatch on bytes"));
        Assert.Contains("mode=app version=14 image=10000 sha256=" + Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant(), dongle.Send("state " + Band));
    }

    static List<ScannedBand> Scan()
    {
        var heard = new List<ScannedBand>();
        BandFirmwareUpdater.ScanForBands(1, b => { lock (heard) heard.Add(b); }, null, CancellationToken.None);
        return heard;
    }

    /// <summary>A DFU zip as the build tools make it: manifest.json naming the application's init
    /// packet (protobuf Packet → Command INIT → InitCommand with the version, size and SHA-256) and image.</summary>
    static (BandFirmwarePackage, byte[]) Package(int version, int size)
    {
        var image = new byte[size];
        new Random(version).NextBytes(image);
        var sha = SHA256.HashData(image);
        Array.Reverse(sha);
        byte[] hash = [.. Field(1, 3), .. Field(2, sha)];
        byte[] init = [.. Field(1, (ulong)version), .. Field(2, 52), .. Field(4, 0), .. Field(7, (ulong)size), .. Field(8, hash)];
        byte[] packet = Field(1, [.. Field(1, 1), .. Field(2, init)]);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"band-{version}.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in new[] { ("manifest.json", Encoding.UTF8.GetBytes("""{"manifest":{"application":{"bin_file":"band.bin","dat_file":"band.dat"}}}""")), ("band.dat", packet), ("band.bin", image) })
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes);
        }
        return (BandFirmwareUpdater.LoadFile(path), image);
    }

    static byte[] Field(int number, ulong value) => [.. Varint((ulong)number << 3), .. Varint(value)];
    static byte[] Field(int number, byte[] bytes) => [.. Varint((ulong)number << 3 | 2), .. Varint((ulong)bytes.Length), .. bytes];

    static byte[] Varint(ulong v)
    {
        var b = new List<byte>();
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
        b.Add((byte)v);
        return b.ToArray();
    }
}
