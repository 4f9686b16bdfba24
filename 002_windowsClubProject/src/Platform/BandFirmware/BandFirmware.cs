/*
 * Immutable records for Band firmware: an image found in a DFU package, an offered download with
 * its SHA-256, and one scanned advertisement.
 */
namespace windowsClubProject.Platform.BandFirmware;

/// <summary>One firmware image found in a DFU package.</summary>
public sealed record BandFirmwarePackage(string Name, string Path, int? Version, DfuPackage Package)
{
    public string Describe() => Name + (Version is int v ? ", firmware " + v : "") + " (" + Package.Describe() + ")";
}

public sealed record BandFirmwareOffer(string Name, int? Version, string File, string Sha256)
{
    public override string ToString() => Name + (Version is int v ? "  (firmware " + v + ")" : "");
}

/// <summary>One advertisement picked up while hunting for a Band.</summary>
public sealed record ScannedBand(DfuAddress Address, string Name, int Rssi, bool HasDfuService)
{
    /// <summary>
    /// A Band whose advertised name starts with DfuTarg, in any case, is treated as already in its
    /// bootloader.
    /// </summary>
    public bool InBootloader => Name.StartsWith("DfuTarg", StringComparison.OrdinalIgnoreCase);
}
