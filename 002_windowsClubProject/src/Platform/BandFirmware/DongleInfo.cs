namespace windowsClubProject.Platform.BandFirmware;

/// <summary>What the dongle reports about itself.</summary>
public sealed record DongleInfo(int Protocol, string Firmware, int MaxObjectSize);
