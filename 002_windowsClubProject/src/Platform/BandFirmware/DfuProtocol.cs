/*
 * Defines the dongle wire format and the helpers that both directions use. EncodeFrame wraps a
 * type and payload as SOF, a 16-bit little-endian length (type plus payload), the type, the
 * payload, and a CRC-16 over the length, type and payload bytes. DfuFrameParser reverses this on a
 * byte stream that may split or corrupt frames, keeping unfinished bytes between calls. The
 * command, event and status constants and the name tables feed the readable text built by
 * DescribeStatus, and Crc32 is a zlib-style checksum that can be continued across chunks.
 */
using System;
using System.Collections.Generic;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>
/// Host <-> nRF52840 DFU-master dongle wire protocol (see doc/dfu_protocol.md).
/// Binary frames over a USB CDC-ACM serial port; little-endian on the wire.
/// </summary>
public static class DfuProtocol
{
    // USB identity of nrf52840dongle_dfu_character.hex
    public const int DongleVid = 0x1915;
    public const int DonglePid = 0x521A;

    public const byte Sof = 0xA5;
    public const int MaxObjectSize = 4096;          // nRF Connect app's BUF_SIZE for command/data objects
    /// <summary>
    /// 4106 = 1 type byte + the 9-byte DFU_WRITE_OBJECT header (object type, offset, CRC) + 4096
    /// data bytes. The parser treats any longer declared length as garbage.
    /// </summary>
    public const int MaxFrameLen = 4106;            // TYPE + object header + MAX_OBJECT_SIZE

    // Commands (host -> dongle)
    public const byte CmdPing = 0x01;
    public const byte CmdScanStart = 0x02;
    public const byte CmdScanStop = 0x03;
    public const byte CmdConnect = 0x04;
    public const byte CmdDisconnect = 0x05;
    public const byte CmdEnterBootloader = 0x06;
    public const byte CmdDfuSetPrn = 0x10;
    public const byte CmdDfuSelect = 0x11;
    public const byte CmdDfuWriteObject = 0x12;

    // Events (dongle -> host, unsolicited)
    public const byte EvtAdvReport = 0xC0;
    public const byte EvtScanStopped = 0xC1;
    public const byte EvtDisconnected = 0xC2;
    public const byte EvtFrameError = 0xCF;

    public const byte AdvFlagDfuService = 0x01;
    public const byte AdvFlagScanRsp = 0x02;

    public const byte ObjCommand = 0x01;
    public const byte ObjData = 0x02;

    public const byte ModeUnknown = 0;
    public const byte ModeApp = 1;
    public const byte ModeBootloader = 2;

    // Status codes
    public const byte StOk = 0x00;
    public const byte StUnknownCmd = 0x01;
    public const byte StBadLength = 0x02;
    public const byte StBadState = 0x03;
    public const byte StBusy = 0x04;
    public const byte StTimeout = 0x05;
    public const byte StNotSupported = 0x06;
    public const byte StNrfError = 0x07;
    public static readonly Dictionary<byte, string> CmdNames = new()
    {
        [CmdPing] = "PING", [CmdScanStart] = "SCAN_START", [CmdScanStop] = "SCAN_STOP",
        [CmdConnect] = "CONNECT", [CmdDisconnect] = "DISCONNECT", [CmdEnterBootloader] = "ENTER_BOOTLOADER",
        [CmdDfuSetPrn] = "DFU_SET_PRN", [CmdDfuSelect] = "DFU_SELECT",
        [CmdDfuWriteObject] = "DFU_WRITE_OBJECT",
    };

    /// <summary>
    /// Refers to StDfuError..StBadFrame, which are declared further down. They are constants, so
    /// the declaration order does not matter.
    /// </summary>
    private static readonly Dictionary<byte, string> StatusNames = new()
    {
        [StOk] = "OK", [StUnknownCmd] = "unknown command", [StBadLength] = "bad length",
        [StBadState] = "bad state", [StBusy] = "busy", [StTimeout] = "timeout",
        [StNotSupported] = "DFU characteristic not found on target",
        [StNrfError] = "SoftDevice error",
        [StDfuError] = "target DFU error", [StCrcMismatch] = "CRC mismatch",
        [StDisconnected] = "disconnected", [StGattError] = "GATT error",
        [StBadFrame] = "bad frame",
    };

    public static readonly Dictionary<byte, string> ModeNames = new()
    {
        [ModeUnknown] = "no DFU service", [ModeApp] = "application", [ModeBootloader] = "bootloader",
    };

    /// <summary>
    /// Unknown modes fall back to their decimal number, and unknown commands to hex such as "0x2A".
    /// </summary>
    public static string ModeName(byte mode) => ModeNames.GetValueOrDefault(mode, mode.ToString());
    public static string CmdName(byte cmd) => CmdNames.GetValueOrDefault(cmd, $"0x{cmd:X2}");

    public const byte StDfuError = 0x08;
    public const byte StCrcMismatch = 0x09;
    public const byte StDisconnected = 0x0A;
    public const byte StGattError = 0x0B;
    public const byte StBadFrame = 0x0C;

    /// <summary>
    /// Indexed by the result byte of a target DFU error. 0x0B marks an extended error, whose code
    /// is then looked up in DfuExtErrorNames.
    /// </summary>
    private static readonly Dictionary<byte, string> DfuResultNames = new()
    {
        [0x02] = "opcode not supported", [0x03] = "invalid parameter", [0x04] = "insufficient resources",
        [0x05] = "invalid object", [0x07] = "unsupported type", [0x08] = "operation not permitted",
        [0x0A] = "operation failed", [0x0B] = "extended error",
    };

    private static readonly Dictionary<byte, string> DfuExtErrorNames = new()
    {
        [0x02] = "wrong command format", [0x03] = "unknown command", [0x04] = "init command invalid",
        [0x05] = "firmware version too low (--application-version)",
        [0x06] = "hardware version mismatch (--hw-version)",
        [0x07] = "SoftDevice version mismatch (--sd-req)",
        [0x08] = "signature missing", [0x09] = "wrong hash type", [0x0A] = "hash failed",
        [0x0B] = "wrong signature type",
        [0x0C] = "signature verification failed (wrong signing key)",
        [0x0D] = "insufficient space",
    };

    /// <summary>
    /// Bluetooth HCI disconnect reasons, used for the detail byte of a disconnected status.
    /// </summary>
    private static readonly Dictionary<byte, string> HciReasonNames = new()
    {
        [0x08] = "supervision timeout", [0x13] = "remote user terminated",
        [0x16] = "local host terminated", [0x3B] = "unacceptable connection parameters",
        [0x3D] = "MIC failure", [0x3E] = "connection failed to be established",
    };

    /// <summary>Decode a status + detail blob from a dongle response or event into readable text.</summary>
    public static string DescribeStatus(byte status, byte[]? detail)
    {
        // A null detail is treated as empty, which yields just the status name.
        detail ??= [];
        // Unknown statuses read as, for example, "status 0x2A".
        var s = StatusNames.TryGetValue(status, out var name) ? name : $"status 0x{status:X2}";
        try
        {
            // Each branch checks for a minimum detail length before reading it, so shorter blobs
            // leave the bare name. Example: status 0x08 with detail 01 0B 05 reads "target DFU
            // error: opcode 0x01, extended error - firmware version too low
            // (--application-version)".
            if (status == StNrfError && detail.Length >= 4)
                s += $" 0x{BitConverter.ToUInt32(detail, 0):X}";
            else if (status == StDfuError && detail.Length >= 3)
            {
                byte opcode = detail[0], res = detail[1], ext = detail[2];
                s += $": opcode 0x{opcode:X2}, " +
                     (DfuResultNames.TryGetValue(res, out var rn) ? rn : $"result 0x{res:X2}");
                if (res == 0x0B)
                    s += " - " + (DfuExtErrorNames.TryGetValue(ext, out var en) ? en : $"ext error 0x{ext:X2}");
            }
            else if (status == StCrcMismatch && detail.Length >= 8)
                s += $" (target offset {BitConverter.ToUInt32(detail, 0)}, crc 0x{BitConverter.ToUInt32(detail, 4):X8})";
            else if (status == StDisconnected && detail.Length >= 1)
                s += " (" + (HciReasonNames.TryGetValue(detail[0], out var hr) ? hr : $"HCI reason 0x{detail[0]:X2}") + ")";
            else if (status == StGattError && detail.Length >= 2)
                s += $" 0x{BitConverter.ToUInt16(detail, 0):X4}";
        }
        catch (ArgumentException) { }   // short detail blob
        return s;
    }

    // ---- CRC-16/CCITT-FALSE over the frame length + type + payload ----

    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        // Starts at 0xFFFF and works through each byte most significant bit first with polynomial
        // 0x1021. There is no final inversion.
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    // ---- CRC-32 (zlib/reflected), same algorithm as the nRF Connect app's crc32().
    //      Can be continued from a non-zero previous CRC. ----

    private static readonly uint[] Crc32Table = BuildCrc32Table();

    /// <summary>
    /// Builds 256 entries; entry i is the reflected CRC of the single byte i, so Crc32 handles one
    /// byte per table lookup.
    /// </summary>
    private static uint[] BuildCrc32Table()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    public static uint Crc32(ReadOnlySpan<byte> data, uint previous = 0)
    {
        // The state is inverted on entry and on exit, so passing an earlier result continues it:
        // Crc32(b, Crc32(a)) equals the CRC of a followed by b. A previous value of 0 starts fresh
        // with state 0xFFFFFFFF.
        uint crc = ~previous;
        foreach (byte b in data)
            crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    // ---- Frame encode ----

    /// <summary>Build a complete wire frame: SOF LEN_L LEN_H TYPE PAYLOAD CRC_L CRC_H (CRC over LEN..PAYLOAD).</summary>
    public static byte[] EncodeFrame(byte type, ReadOnlySpan<byte> payload)
    {
        // len counts the type byte plus the payload. Example: a 2-byte payload gives len 3, an
        // 8-byte frame, and a CRC over bytes 1..5. An empty payload gives a 6-byte frame.
        int len = payload.Length + 1;
        var f = new byte[3 + len + 2];
        f[0] = Sof;
        f[1] = (byte)len;
        f[2] = (byte)(len >> 8);
        f[3] = type;
        payload.CopyTo(f.AsSpan(4));
        ushort crc = Crc16(f.AsSpan(1, 2 + len));
        // The CRC is stored low byte first, right after the payload.
        f[3 + len] = (byte)crc;
        f[4 + len] = (byte)(crc >> 8);
        return f;
    }
}

/// <summary>Stateful byte-stream parser: feed it whatever the serial port returns, frames fall out.</summary>
public sealed class DfuFrameParser
{
    /// <summary>
    /// Holds bytes not yet used across Feed calls, so a frame split between two serial reads is
    /// completed by a later call.
    /// </summary>
    private readonly List<byte> buf = new();
    /// <summary>
    /// Counts frames dropped for a bad CRC; it only grows.
    /// </summary>
    public int CrcErrors { get; private set; }

    /// <summary>Append data and return all complete, CRC-valid frames as (type, payload).</summary>
    public List<(byte Type, byte[] Payload)> Feed(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) buf.Add(b);
        var frames = new List<(byte, byte[])>();
        while (true)
        {
            // Bytes before the next SOF are thrown away. With no SOF at all, the whole buffer is
            // dropped.
            int sof = buf.IndexOf(DfuProtocol.Sof);
            if (sof < 0) { buf.Clear(); break; }
            if (sof > 0) buf.RemoveRange(0, sof);
            // The SOF and both length bytes must be present before the length can be read.
            if (buf.Count < 3) break;
            int len = buf[1] | (buf[2] << 8);
            if (len == 0 || len > DfuProtocol.MaxFrameLen) { buf.RemoveAt(0); continue; }   // bogus: resync
            int total = 3 + len + 2;
            // An incomplete frame stays buffered until later Feed calls bring the rest.
            if (buf.Count < total) break;
            byte[] body = buf.GetRange(1, 2 + len).ToArray();   // LEN + TYPE + PAYLOAD, the CRC'd part
            int want = buf[3 + len] | (buf[4 + len] << 8);
            // On a CRC failure only the leading SOF is dropped, so a real frame that begins inside
            // the rejected bytes is still found on the next pass.
            if (DfuProtocol.Crc16(body) != want) { CrcErrors++; buf.RemoveAt(0); continue; }
            // body[0..1] is the length, body[2] the type and the rest the payload.
            frames.Add((body[2], body[3..]));
            buf.RemoveRange(0, total);
        }
        return frames;
    }
}
