/*
 * A wristband as the band-firmware dongle stand-in (DongleStub.cs) reaches it over the air: its
 * radio address, the firmware version it runs, and its Secure DFU bootloader. In its application
 * it advertises "Band v<version>" on its own address; in its bootloader "DfuTarg" on the address
 * one higher in the low byte. The bootloader takes the init packet (a command object: the nRF5
 * protobuf Packet/Command/InitCommand, read here for the firmware version, image type, size and
 * SHA-256), then the image in data objects, each checked against the offset and CRC-32 the host
 * expects; an init packet equal to the one it holds keeps the data already received, so a broken
 * transfer resumes. Once the whole image is in and its hash matches, it activates it and
 * restarts: an application image makes it run (and advertise) the new version.
 */
namespace DeviceStubs
{
    public sealed class DfuBand
    {
        public const uint CommandMaxSize = 512, DataMaxSize = 4096;
        public const byte StOk = 0, StDfuError = 8, StCrcMismatch = 9;

        public byte AddressType = 1;
        /// <summary>The application's address, low octet first as on the air.</summary>
        public byte[] AppAddress;
        public int Version;
        public bool InBootloader;
        public byte[] Image = Array.Empty<byte>();
        /// <summary>While restarting (until this tick count) it neither advertises nor connects.</summary>
        public long AvailableAt;
        /// <summary>Data objects still to be corrupted on the air (a byte flipped), for retries.</summary>
        public int CorruptObjects;

        private byte[] init = Array.Empty<byte>();
        private bool initValid;
        private uint fwVersion, imageSize, fwType;
        private byte[] hash = Array.Empty<byte>();
        private byte[] received = Array.Empty<byte>();
        // The data in executed objects; an object not executed (its CRC failed) is dropped by the next.
        private int executed;

        public byte[] Address
        {
            get
            {
                var a = (byte[])AppAddress.Clone();
                if (InBootloader) a[0]++;
                return a;
            }
        }

        public string Name => InBootloader ? "DfuTarg" : "Band v" + Version;
        public bool Available => Environment.TickCount64 >= AvailableAt;

        public void Restart(bool intoBootloader)
        {
            InBootloader = intoBootloader;
            AvailableAt = Environment.TickCount64 + 300;
        }

        /// <summary>SELECT: (max size, offset, CRC) of the command or data object state.</summary>
        public (uint Max, uint Offset, uint Crc) Select(byte objType) => objType == 1
            ? (CommandMaxSize, (uint)init.Length, Crc32(init))
            : (DataMaxSize, (uint)received.Length, Crc32(received));

        /// <summary>Create, write, checksum and execute one object: the status and its detail
        /// bytes, and whether the band has activated a finished image (and so restarts).</summary>
        public (byte Status, byte[] Detail, bool Activated) Write(byte objType, byte[] data, uint expectedOffset, uint expectedCrc)
        {
            if (objType == 1)
            {
                if (data.Length > CommandMaxSize) return DfuError(0x01, 0x04, 0);
                bool same = initValid && data.AsSpan().SequenceEqual(init);
                init = data;
                if (!Checks((uint)init.Length, Crc32(init), expectedOffset, expectedCrc, out var detail))
                {
                    initValid = false;
                    return (StCrcMismatch, detail, false);
                }
                if (same) return (StOk, detail, false);
                received = Array.Empty<byte>();
                executed = 0;
                initValid = ReadInit(init);
                return initValid ? (StOk, detail, false) : DfuError(0x04, 0x0B, 0x02);
            }
            if (!initValid) return DfuError(0x01, 0x08, 0);
            int start = executed;
            if (start + data.Length > imageSize) return DfuError(0x01, 0x04, 0);
            var onAir = (byte[])data.Clone();
            if (CorruptObjects > 0) { CorruptObjects--; onAir[onAir.Length / 2] ^= 0x5A; }
            received = [.. received.AsSpan(0, start), .. onAir];
            if (!Checks((uint)received.Length, Crc32(received), expectedOffset, expectedCrc, out var d))
                return (StCrcMismatch, d, false);
            executed = received.Length;
            if (received.Length < imageSize) return (StOk, d, false);
            var sha = System.Security.Cryptography.SHA256.HashData(received);
            Array.Reverse(sha);
            if (!sha.AsSpan().SequenceEqual(hash)) return DfuError(0x04, 0x0B, 0x0A);
            // Activated: an application runs; any other image leaves it in its bootloader for the next one.
            if (fwType == 0) { Image = received; Version = (int)fwVersion; }
            received = Array.Empty<byte>();
            executed = 0;
            init = Array.Empty<byte>();
            initValid = false;
            Restart(fwType != 0);
            return (StOk, d, true);
        }

        private static bool Checks(uint offset, uint crc, uint expectedOffset, uint expectedCrc, out byte[] detail)
        {
            detail = [.. BitConverter.GetBytes(offset), .. BitConverter.GetBytes(crc)];
            return offset == expectedOffset && crc == expectedCrc;
        }

        private static (byte, byte[], bool) DfuError(byte opcode, byte result, byte ext) => (StDfuError, new[] { opcode, result, ext }, false);

        /// <summary>Reads Packet{command=1 | signed_command=2{command=1}} → Command{op_code=1 INIT,
        /// init=2} → InitCommand{fw_version=1, type=4, sd_size=5, bl_size=6, app_size=7,
        /// hash=8{hash_type=1 SHA256 (3), hash=2}}.</summary>
        private bool ReadInit(byte[] packet)
        {
            try
            {
                var command = Field(packet, 1) ?? Field(Field(packet, 2) ?? [], 1);
                if (command == null || Varint(command, 1) != 1) return false;
                var ic = Field(command, 2);
                var h = ic == null ? null : Field(ic, 8);
                if (h == null || Varint(h, 1) != 3) return false;
                fwVersion = (uint)(Varint(ic, 1) ?? 0);
                fwType = (uint)(Varint(ic, 4) ?? 0);
                imageSize = (uint)(fwType switch
                {
                    0 => Varint(ic, 7) ?? 0,
                    1 => Varint(ic, 5) ?? 0,
                    2 => Varint(ic, 6) ?? 0,
                    _ => (Varint(ic, 5) ?? 0) + (Varint(ic, 6) ?? 0),
                });
                hash = Field(h, 2) ?? [];
                return imageSize > 0 && hash.Length == 32;
            }
            catch (IndexOutOfRangeException) { return false; }
        }

        /// <summary>The protobuf fields of message m: (number, wire type, varint value, bytes).</summary>
        private static IEnumerable<(int Number, ulong Value, byte[] Bytes)> Fields(byte[] m)
        {
            int i = 0;
            while (i < m.Length)
            {
                ulong key = ReadVarint(m, ref i);
                int wire = (int)(key & 7);
                if (wire == 0) { yield return ((int)(key >> 3), ReadVarint(m, ref i), null); continue; }
                if (wire != 2) throw new IndexOutOfRangeException();
                int len = (int)ReadVarint(m, ref i);
                if (len < 0 || i + len > m.Length) throw new IndexOutOfRangeException();
                yield return ((int)(key >> 3), 0, m[i..(i + len)]);
                i += len;
            }
        }

        private static ulong ReadVarint(byte[] m, ref int i)
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = m[i++];
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
        }

        private static byte[] Field(byte[] m, int number) => Fields(m).Where(f => f.Number == number && f.Bytes != null).Select(f => f.Bytes).FirstOrDefault();
        private static ulong? Varint(byte[] m, int number) => Fields(m).Where(f => f.Number == number && f.Bytes == null).Select(f => (ulong?)f.Value).FirstOrDefault();

        /// <summary>CRC-32 as zlib computes it (reflected, polynomial EDB88320).</summary>
        public static uint Crc32(ReadOnlySpan<byte> data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
