/*
 * The byte stream under the band firmware dongle. DfuDongle reads, writes and closes through it;
 * SerialDfuTransport carries it over the dongle's serial port.
 */
namespace windowsClubProject.Platform.BandFirmware;

/// <summary>A byte stream to the update dongle.</summary>
public interface IDfuTransport
{
  /// <summary>Reads what has arrived into buffer and returns the count; 0 when nothing has arrived yet.</summary>
  int Read(byte[] buffer);

  void Write(byte[] data);

  void Close();
}
