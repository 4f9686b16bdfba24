/*
 * Reads an nRF5 DFU zip into an ordered list of init-packet and firmware pairs. Load parses
 * manifest.json, looks up each known component under its "manifest" object in the fixed Order, and
 * reads the named .dat and .bin entries fully into memory, so nothing depends on the zip once Load
 * returns. A missing manifest, a missing entry or no components at all raises DongleException.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>One init-packet/firmware pair inside an nRF5 DFU zip.</summary>
public sealed record DfuImage(string Name, byte[] Dat, byte[] Bin);

/// <summary>Parsed nRF5 DFU package:
/// manifest.json + per-component .dat (init packet = CreateObject payload) + .bin (firmware).</summary>
public sealed class DfuPackage
{
    public string Path { get; }
    public IReadOnlyList<DfuImage> Images { get; }

    private DfuPackage(string path, List<DfuImage> images) { Path = path; Images = images; }

    /// <summary>The bootloader accepts components in this order.</summary>
    private static readonly string[] Order = ["softdevice_bootloader", "softdevice", "bootloader", "application"];

    public static DfuPackage Load(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var manifestEntry = zip.GetEntry("manifest.json") ?? throw new DongleException("not an nRF5 DFU package (no manifest.json)");
        JObject manifest;
        using (var sr = new StreamReader(manifestEntry.Open()))
            manifest = (JObject?)JObject.Parse(sr.ReadToEnd())["manifest"]
                ?? throw new DongleException("not an nRF5 DFU package (manifest.json has no manifest)");

        var images = new List<DfuImage>();
        foreach (var key in Order)
        {
            // Components that are absent or not JSON objects are skipped. The list follows Order
            // no matter how the manifest orders its keys.
            if (manifest[key] is not JObject comp) continue;
            images.Add(new DfuImage(key, Read(zip, (string?)comp["dat_file"]), Read(zip, (string?)comp["bin_file"])));
        }
        if (images.Count == 0) throw new DongleException("DFU package contains no images");
        return new DfuPackage(path, images);
    }

    private static byte[] Read(ZipArchive zip, string? name)
    {
        // A null file name is looked up as "" and so ends in the same missing-entry
        // DongleException.
        using var s = (zip.GetEntry(name ?? "") ?? throw new DongleException("DFU package is missing " + name)).Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Gives, for example, "application 123,456 B"; the digit grouping follows the current culture.
    /// </summary>
    public string Describe() => string.Join(", ", Images.Select(i => $"{i.Name} {i.Bin.Length:N0} B"));
}
