/*
 * A wristband in the MK3 dock stand-in (Mk3Dock.cs): its serial number, dock id, mode and the
 * readings the dock reports for it, and the record of its last swim, which the dock sends page by
 * page. The record is made when the swim ends, from the band's own numbers and the swim's length:
 * one 240-byte block a second, each a 5-byte counter head (block number, serial, id) and then
 * 235 bytes of motion samples, so every swim of every band has different, checkable bytes.
 */
namespace DeviceStubs
{
    public sealed class Mk3Band
    {
        public const int BlockSize = 240;

        public int Serial;
        public byte Id;
        /// <summary>1 available, 2 active (activated for a swimmer), 3 data ready (a record to download).</summary>
        public byte Mode = 1;
        public bool Docked = true;
        public byte Battery = 200;
        /// <summary>Why the last record ended; 6 = the band was put back on the dock.</summary>
        public byte Eor;
        public byte Rfq = 90;
        public byte Version = 40;
        public byte Power = 120;
        public int Highlights;
        public int Swims;
        public byte[] Record = Array.Empty<byte>();

        /// <summary>The swim ends after seconds: the band comes back to the dock with its record, data ready.</summary>
        public void FinishSwim(int seconds)
        {
            Swims++;
            var record = new byte[seconds * BlockSize];
            for (int block = 0; block < seconds; block++)
            {
                int at = block * BlockSize;
                record[at] = (byte)(block >> 8);
                record[at + 1] = (byte)block;
                record[at + 2] = (byte)(Serial >> 8);
                record[at + 3] = (byte)Serial;
                record[at + 4] = Id;
                // Three axes of a stroke about 1.3 s long, the swim number shifting its phase.
                for (int i = 5; i < BlockSize; i++)
                {
                    int sample = block * (BlockSize - 5) + i - 5;
                    double t = sample / 78.0 + Swims + Id;
                    record[at + i] = (byte)(128 + 90 * Math.Sin(2 * Math.PI * t / 1.3 + sample % 3));
                }
            }
            Record = record;
            Eor = 6;
            Mode = 3;
            Docked = true;
        }

        /// <summary>Page number page of the record (8192 bytes); past its end the memory reads FF.</summary>
        public byte[] Page(int page)
        {
            var data = new byte[8192];
            Array.Fill(data, (byte)0xFF);
            long start = (long)page * data.Length;
            if (start < Record.Length)
                Array.Copy(Record, start, data, 0, Math.Min(data.Length, Record.Length - start));
            return data;
        }

        /// <summary>The band's 11-byte entry in the status reply.</summary>
        public byte[] Entry() => new byte[]
        {
            0, (byte)(Serial >> 8), (byte)Serial, Id, Mode, (byte)(Docked ? 1 : 0), Battery, Eor, Rfq, Version, Power,
        };

        public string Describe() =>
            $"id={Id} mode={Mode} docked={(Docked ? 1 : 0)} highlights={Highlights} record={Record.Length} sha256=" +
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Record)).ToLowerInvariant();
    }
}
