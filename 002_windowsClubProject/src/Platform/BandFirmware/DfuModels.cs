/*
 * Holds the value types that the dongle code passes around. They cover a Bluetooth address with
 * its parsing, printing and derived bootloader address, a decoded scan report, and the exceptions
 * that carry command and status detail into their messages.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>A BLE GAP address: type byte (0/1 public/random) + 6 address bytes.</summary>
public sealed class DfuAddress : IEquatable<DfuAddress>
{
    public byte Type { get; }
    /// <summary>6 bytes, low octet first (as they travel over the air / in the frames).</summary>
    public byte[] Raw { get; }

    public DfuAddress(byte type, byte[] raw)
    {
        if (raw == null || raw.Length != 6) throw new ArgumentException("a Bluetooth address is 6 bytes");
        Type = type;
        // The array is copied, so later changes to the caller's array cannot alter an address
        // whose equality and hash depend on it.
        Raw = (byte[])raw.Clone();
    }

    /// <summary>Human notation, most significant octet first.</summary>
    public override string ToString() => string.Join(":", Enumerable.Reverse(Raw).Select(b => b.ToString("X2")));

    /// <summary>Parse "D8:72:CF:59:EE:FA" (MSB first) or "fa:ee:59:cf:72:d8".</summary>
    public static DfuAddress Parse(string text, byte type = 1)
    {
        // '-' separators are accepted by turning them into ':'. Each part is parsed as hex and the
        // order is reversed, so "D8:72:CF:59:EE:FA" gives Raw[0] = 0xFA and Raw[5] = 0xD8.
        var parts = text.Replace("-", ":").Split(':');
        if (parts.Length != 6) throw new FormatException("bad Bluetooth address '" + text + "'");
        return new DfuAddress(type, Enumerable.Reverse(parts).Select(p => Convert.ToByte(p, 16)).ToArray());
    }

    /// <summary>The nRF5 Secure-DFU bootloader BLE address of a device: its softdevice/app address with
    /// the least-significant byte incremented.</summary>
    public DfuAddress Bootloader()
    {
        var r = (byte[])Raw.Clone();
        // Only Raw[0] changes and nothing carries: D8:72:CF:59:EE:FA becomes D8:72:CF:59:EE:FB,
        // and a low byte of 0xFF wraps to 0x00.
        r[0]++;
        return new DfuAddress(Type, r);
    }

    public bool Equals(DfuAddress? other) => other is not null && Type == other.Type && Raw.SequenceEqual(other.Raw);
    public override bool Equals(object? obj) => Equals(obj as DfuAddress);
    /// <summary>
    /// Mixes the type with all six address bytes, the same data Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, BitConverter.ToInt32(Raw, 0), Raw[4], Raw[5]);
}

/// <summary>One scan result reported by the dongle.</summary>
public sealed class DfuAdvReport
{
    public DfuAddress Address { get; init; } = null!;
    public int Rssi { get; init; }
    public byte Flags { get; init; }
    /// <summary>Complete/short local name from the advertising (or scan response) data, if any.</summary>
    public string Name { get; init; } = null!;
    public bool HasDfuService => (Flags & DfuProtocol.AdvFlagDfuService) != 0;

    public static DfuAdvReport Parse(byte[] p)
    {
        // Payload: address type, six address bytes, signed RSSI (0xC4 reads as -60), flags, name
        // length, then the name. The name length is clamped to the bytes actually present.
        int nameLen = p[9];
        return new DfuAdvReport
        {
            Address = new DfuAddress(p[0], p.AsSpan(1, 6).ToArray()),
            Rssi = (sbyte)p[7],
            Flags = p[8],
            Name = Encoding.UTF8.GetString(p, 10, Math.Min(nameLen, p.Length - 10)),
        };
    }
}

public class DongleException : Exception
{
    public DongleException(string message) : base(message) { }
}

/// <summary>The dongle accepted the frame but the command failed on the target or in the link.</summary>
public sealed class DongleCommandException : DongleException
{
    public byte Command { get; }
    public byte Status { get; }
    public byte[] Detail { get; }
    /// <summary>
    /// Builds the message from the name tables, for example "DFU_SELECT failed: busy".
    /// </summary>
    public DongleCommandException(byte cmd, byte status, byte[] detail)
        : base(DfuProtocol.CmdName(cmd) + " failed: " + DfuProtocol.DescribeStatus(status, detail))
    {
        Command = cmd;
        Status = status;
        Detail = detail;
    }
}

public sealed class DfuCancelledException : DongleException { public DfuCancelledException() : base("cancelled") { } }
