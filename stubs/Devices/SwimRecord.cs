/*
 * Part of the MK4 dock stand-in (Mk4Dock.cs): writes a band's swim record the way the program reads
 * it back. The record is 240-byte blocks, each starting with a 5-byte block counter. Block 0 is
 * the record header the uploader reads (end-of-record code, band type, pool length, the band's
 * address, the activation's title and swipe time, and the download time, filled in when the
 * download starts). The blocks after it carry the samples in the CB08 layout that Decompressor.cs
 * decodes: two control bytes per sample whose bit pairs say, per channel, repeat, +1, -1 or raw byte
 * follows, then the raw bytes, the temperature/battery and capacitance words when flagged, and a
 * tag byte whose bit 0 marks a push-off (one length). The samples come from the band's own record:
 * a stroke wave whose length follows the pool length, one push-off per length swum, the band's
 * battery. Memory after the last sample stays unwritten (0xFF) up to whole download pages.
 */
using System.Text;

namespace DeviceStubs
{
    public static class SwimRecord
    {
        private const int Block = 240, Counter = 5, Payload = Block - Counter;
        /// <summary>Offset of the download time in the header block.</summary>
        public const int DownloadTimeAt = 105;

        public static byte[] Build(Mk4Band band, int lengths)
        {
            var header = new byte[Payload + Counter];
            Array.Fill(header, (byte)0xFF);
            Array.Clear(header, 5, 130 - 5);
            header[6] = band.Eor;
            header[7] = band.Version;
            header[9] = 8;                                              // band type
            header[10] = (byte)band.PoolLengthTenths;
            header[11] = (byte)(band.PoolLengthTenths >> 8);
            Array.Copy(band.Peer, 0, header, 12, 6);
            Put(header, 18, 50, band.Title);
            Put(header, 68, 25, band.SwipeTime);

            var stream = Samples(band, lengths);
            int blocks = 1 + (stream.Count + Payload - 1) / Payload;
            int pages = (blocks + 255) / 256;
            var record = new byte[pages * Mk4Band.PageBytes];
            Array.Fill(record, (byte)0xFF);
            Array.Copy(header, Counter, record, Counter, Payload);
            for (int b = 0; b < blocks; b++)
            {
                // Block counter: the block number, high byte first.
                for (int k = 0; k < Counter; k++) record[b * Block + k] = (byte)(b >> (8 * (Counter - 1 - k)));
                if (b == 0) continue;
                int from = (b - 1) * Payload;
                int n = Math.Min(Payload, stream.Count - from);
                stream.CopyTo(from, record, b * Block + Counter, n);
            }
            return record;
        }

        /// <summary>Writes the download time the program sent with its start into the header.</summary>
        public static void SetDownloadTime(byte[] record, string time) => Put(record, DownloadTimeAt, 25, time);

        private static void Put(byte[] to, int at, int size, string text)
        {
            Array.Clear(to, at, size);
            var bytes = Encoding.ASCII.GetBytes(text);
            Array.Copy(bytes, 0, to, at, Math.Min(size, bytes.Length));
        }

        /// <summary>The CB08 sample stream: per length a push-off, then strokes until the wall.</summary>
        private static List<byte> Samples(Mk4Band band, int lengths)
        {
            var output = new List<byte>();
            var last = new int[6];
            int metres = Math.Max(1, band.PoolLengthTenths / 10);
            int samplesPerLength = metres * 2;                          // two samples a metre
            int battery = (int)Math.Round(band.Battery * 16384 * 0.5 / 3.6);
            int temperature = 2800;                                     // 28.00 C, in hundredths
            int n = 0;
            for (int length = 0; length < lengths; length++)
            {
                for (int s = 0; s < samplesPerLength; s++, n++)
                {
                    double phase = n * 0.7;
                    var v = new[]
                    {
                        128 + (int)(60 * Math.Sin(phase)),              // X, Y, Z: the stroke
                        128 + (int)(30 * Math.Cos(phase)),
                        128 + (length % 2 == 0 ? 40 : -40),             // heading flips each length
                        last[3] + (s % 8 < 4 ? 1 : -1),                 // gyro: slow drift
                        last[4],
                        128,
                    };
                    v[3] = Math.Clamp(v[3], 0, 255);
                    bool words = n % 25 == 0, cap = n % 50 == 0, tag = s == 0;
                    byte c1 = 0, c2 = 0;
                    var raw = new List<byte>();
                    for (int ch = 0; ch < 6; ch++)
                    {
                        int bits = v[ch] == last[ch] ? 3 : v[ch] == last[ch] + 1 ? 1 : v[ch] == last[ch] - 1 ? 2 : 0;
                        if (bits == 0) raw.Add((byte)v[ch]);
                        int shift = 6 - 2 * (ch % 3);
                        if (ch < 3) c1 |= (byte)(bits << shift); else c2 |= (byte)(bits << shift);
                        last[ch] = v[ch];
                    }
                    if (words) { c1 |= 2; raw.AddRange(new[] { (byte)(temperature >> 8), (byte)temperature, (byte)(battery >> 8), (byte)battery }); }
                    if (cap) { c1 |= 1; raw.AddRange(new byte[] { 0x02, 0xBC }); }
                    // Push-off: bit 0 counts a length, bit 1 the push, bit 2 an inbound length.
                    if (tag) { c2 |= 1; raw.Add((byte)(0x03 | (length % 2 == 1 ? 0x04 : 0))); }
                    output.Add(c1);
                    output.Add(c2);
                    output.AddRange(raw);
                }
            }
            // Resting at the wall: samples that repeat every channel, so the decoder's end margin
            // cuts only these.
            for (int k = 0; k < 24; k++) { output.Add(0xFC); output.Add(0xFC); }
            return output;
        }
    }
}
