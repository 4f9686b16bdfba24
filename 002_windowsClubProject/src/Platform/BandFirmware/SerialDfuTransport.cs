/*
 * Wraps a serial port that is opened when the transport is built. Read polls with a short timeout
 * and returns 0 when nothing arrived, Write blocks, and Close releases the port.
 */
using System;
using System.IO.Ports;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>Serial transport - the update dongle's USB CDC-ACM port.</summary>
public sealed class SerialDfuTransport : IDfuTransport
{
  private readonly SerialPort port;

  public SerialDfuTransport(string portName)
  {
    // The dongle's port: 115200 baud, with both DTR and RTS asserted.
    port = new SerialPort(portName, 115200)
    {
      ReadTimeout = 50,
      WriteTimeout = 5000,
      DtrEnable = true,
      RtsEnable = true,
    };
    port.Open();
    // Drops bytes already waiting, so the first Read sees only data that arrives after opening.
    port.DiscardInBuffer();
  }

  public int Read(byte[] buffer)
  {
    // With the 50 ms read timeout, 0 means nothing has arrived yet, not the end of the stream.
    try { return port.Read(buffer, 0, buffer.Length); }
    catch (TimeoutException) { return 0; }
  }

  public void Write(byte[] data) => port.Write(data, 0, data.Length);

  public void Close()
  {
    try { port.Close(); } catch { /* already gone */ }
    port.Dispose();
  }
}
