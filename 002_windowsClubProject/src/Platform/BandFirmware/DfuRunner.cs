/*
 * Updates every firmware image in a package on one band. Run reads the dongle's object size cap,
 * then calls EnterDfu and SendImage once per image, and always drops the link at the end. Only the
 * first EnterDfu call talks to the application and records bootAddr, and later calls reconnect
 * straight to that address, so the image order matters. SendImage writes the init packet, then
 * sends the binary in objects checked against a running CRC32, resuming on an object boundary when
 * the band already holds a matching prefix. Cancellation is checked between steps and surfaces as
 * DfuCancelledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace windowsClubProject.Platform.BandFirmware
{
    /// <summary>
    /// Drives the nRF5 Secure DFU protocol (Buttonless DFU entry, bootloader selection,
    /// init packet, data in resumable PRN/CRC-verified objects) over the dongle link.
    /// </summary>
    public sealed class DfuRunner
    {
        private readonly DfuDongle d;
        private readonly DfuPackage pkg;
        private readonly DfuAddress target;
        /// <summary>
        /// Applied through SetPrn at the start of every image, because each image is sent over a
        /// fresh bootloader connection.
        /// </summary>
        private readonly int prn;
        private readonly Action<string> log;
        /// <summary>
        /// Called once before the first object with the resume point, then after every object with
        /// the bytes sent so far.
        /// </summary>
        private readonly Action<int, int, string, long, long> progress; // (imageIx, imageCount, name, sent, total)
        private readonly CancellationToken cancel;
        /// <summary>
        /// Bounds the write attempts per object in Write; with 0 or less the loop never runs and
        /// Write throws at once.
        /// </summary>
        private readonly int maxRetries;
        /// <summary>
        /// Zero until Run has pinged the dongle, so SendImage relies on Run having set it first.
        /// </summary>
        private int maxObj;             // the dongle protocol only frames up to 4096 bytes
        /// <summary>
        /// Set by every successful path through EnterDfu(first: true) and reused for every later
        /// image.
        /// </summary>
        private DfuAddress bootAddr;    // the band's bootloader address

        /// <summary>Pacing hook; production sleeps, tests substitute a no-op.</summary>
        public Action<int> Sleep { get; set; } = System.Threading.Thread.Sleep;

        public DfuRunner(DfuDongle dongle, DfuPackage package, DfuAddress target, int prn = 8,
            Action<string> log = null, Action<int, int, string, long, long> progress = null,
            CancellationToken cancel = default, int maxRetries = 3)
        {
            d = dongle; pkg = package; this.target = target; this.prn = prn;
            // Null callbacks become no-ops, so the rest of the class calls log and progress
            // without checking.
            this.log = log ?? (_ => { });
            this.progress = progress ?? ((_, _, _, _, _) => { });
            this.cancel = cancel;
            this.maxRetries = maxRetries;
        }

        public void Run()
        {
            var start = DateTime.UtcNow;
            var info = d.Ping(1);
            // The dongle speaks its own framing, capped at 4096.
            maxObj = Math.Min(info.MaxObjectSize > 0 ? info.MaxObjectSize : DfuProtocol.MaxObjectSize, DfuProtocol.MaxObjectSize);
            // A failed scan stop is ignored so that it cannot abort the update.
            try { d.ScanStop(); } catch (DongleException) { }

            int n = pkg.Images.Count;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    var img = pkg.Images[i];
                    log($"--- Image {i + 1}/{n}: {img.Name}, {img.Bin.Length:N0} bytes ---");
                    EnterDfu(first: i == 0);
                    SendImage(i, n, img);
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, and a failing disconnect is
                // swallowed so the original exception still propagates.
                if (d.Connected) { try { d.Disconnect(); } catch (DongleException) { } }
            }
            log($"Update complete in {(DateTime.UtcNow - start).TotalSeconds:0.0} s");
        }

        private void CheckCancel() { if (cancel.IsCancellationRequested) throw new DfuCancelledException(); }

        /// <summary>Connect to the DFU bootloader, doing Buttonless DFU first if the link is in application mode.</summary>
        private void EnterDfu(bool first)
        {
            if (!first)
            {
                // Buttonless DFU and the restart into the bootloader are already done, so wait for the reboot
                // (the old link drops), then connect straight to the known bootloader address.
                log("Waiting for the band to restart its bootloader...");
                // A second later the previous image has been activated and the band has rebooted
                // into its bootloader at bootAddr.
                Sleep(1000);
                ConnectBootloader(bootAddr, 4);
                return;
            }

            log($"Connecting to {target}...");
            int mtu; byte mode;
            // Status 5 is taken to mean the application address is not reachable, so the
            // bootloader address is tried with a single attempt.
            try { (mtu, mode) = d.Connect(target); }
            catch (DongleCommandException e) when (e.Status == DfuProtocol.StTimeout)
            {
                // Possibly already in the bootloader, which advertises on its own address.
                log($"{target} not found; trying its bootloader address");
                bootAddr = target.Bootloader();
                ConnectBootloader(bootAddr, 1);
                return;
            }
            log($"Connected, MTU {mtu}, {DfuProtocol.ModeName(mode)}");

            // Mode 2 means the band is already in its bootloader on the target address itself, so
            // no Buttonless step is needed.
            if (mode == DfuProtocol.ModeBootloader) { bootAddr = target; return; }
            if (mode != DfuProtocol.ModeApp)
                throw new DongleException("band has no Secure DFU service (neither Buttonless DFU nor bootloader)");

            CheckCancel();
            log("Asking the band's application to enter its bootloader (Buttonless DFU)...");
            // The count is captured before EnterBootloader so WaitDisconnected can see the
            // disconnect caused by that command.
            int before = d.DisconnectCount();
            d.EnterBootloader();
            if (!d.WaitDisconnected(before, 10)) { log("Band did not disconnect by itself, disconnecting"); d.Disconnect(); }
            bootAddr = target.Bootloader();
            Sleep(500);
            ConnectBootloader(bootAddr, 4);
        }

        /// <summary>
        /// Connect to the bootloader at <paramref name="addr"/>, retrying up to <paramref name="attempts"/> times while the
        /// freshly-rebooted bootloader is not yet reachable.
        /// </summary>
        private void ConnectBootloader(DfuAddress addr, int attempts = 4)
        {
            // Keeps the latest retryable failure for the final error message.
            DongleCommandException last = null;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                CheckCancel();
                log($"Connecting to bootloader at {addr} (attempt {attempt}/{attempts})...");
                int mtu; byte mode;
                // Statuses 5, 10 and 7 count as not yet reachable and are retried after a
                // one-second pause, while any other status propagates immediately.
                try { (mtu, mode) = d.Connect(addr); }
                catch (DongleCommandException e) when (e.Status == DfuProtocol.StTimeout
                    || e.Status == DfuProtocol.StDisconnected || e.Status == DfuProtocol.StNrfError)
                { last = e; Sleep(1000); continue; }

                // A wrong mode is final: the link is closed and the error thrown without retrying.
                if (mode != DfuProtocol.ModeBootloader)
                {
                    d.Disconnect();
                    throw new DongleException($"{addr} answered but is in mode '{DfuProtocol.ModeName(mode)}', not bootloader");
                }
                log($"Connected to bootloader, MTU {mtu}");
                return;
            }
            // Only after every attempt failed, a scan is logged to help diagnose the failure
            // before throwing.
            ReportDfuTargDevices();
            throw new DongleException($"could not connect to the bootloader at {addr}: {last?.Message}");
        }

        /// <summary>
        /// Actively scan for the band's bootloader, which advertises its Secure DFU service under device name "DfuTarg": a
        /// quick diagnostic that names the bootloaders seen when the connection could not be made.
        /// </summary>
        private void ReportDfuTargDevices()
        {
            // Keyed by address, so repeated reports from one device keep only the latest.
            var seen = new Dictionary<DfuAddress, DfuAdvReport>();
            void OnEvent(byte? type, byte[] payload)
            {
                // Only events of type 192 are parsed as advertising reports, and all others are
                // ignored.
                if (type == DfuProtocol.EvtAdvReport)
                {
                    var r = DfuAdvReport.Parse(payload);
                    // Locked because the handler and the summary below both touch seen.
                    lock (seen) seen[r.Address] = r;
                }
            }
            // Subscribed before the scan starts and removed in finally, so no handler outlives
            // this method.
            d.Event += OnEvent;
            try
            {
                d.ScanStart(3, true, "DfuTarg");
                Sleep(3500);
            }
            catch (DongleException) { /* scan failed: diagnostic only, don't mask the connect error */ }
            finally { d.Event -= OnEvent; }

            lock (seen)
            {
                if (seen.Count > 0)
                    log("Bootloaders seen advertising: " + string.Join(", ", seen.Values.Select(r => $"{r.Address} ({r.Rssi} dBm)")));
                else
                    log("No device advertising as 'DfuTarg' was found.");
            }
        }

        /// <summary>Write, retrying a corrupted object.</summary>
        private void Write(byte objType, ReadOnlySpan<byte> data, uint expOff, uint expCrc, string what)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // A nonzero status means the band's offset or CRC disagreed with the expected
                // values, and these are logged before the same data is written again.
                var (status, bandOff, bandCrc) = d.WriteObject(objType, data, expOff, expCrc);
                if (status == DfuProtocol.StOk) return;
                log($"CRC mismatch on {what} (band at {bandOff}, crc 0x{bandCrc:X8}); retry {attempt}/{maxRetries}");
                CheckCancel();
            }
            throw new DongleException($"{what}: CRC still wrong after {maxRetries} attempts");
        }

        private void SendImage(int index, int count, DfuImage img)
        {
            d.SetPrn(prn);

            log($"Sending init packet ({img.Dat.Length} bytes)");
            // Object type 1 is written whole, with the expected offset equal to its length and the
            // CRC taken over all of it.
            Write(DfuProtocol.ObjCommand, img.Dat, (uint)img.Dat.Length, DfuProtocol.Crc32(img.Dat), "init packet");

            // Returns the band's maximum size for type 2 objects and the offset and CRC of the
            // data it already holds.
            var (maxSize, off, crc) = d.Select(DfuProtocol.ObjData);
            int objSize = (int)Math.Min(maxSize, (uint)maxObj);
            if (objSize == 0) throw new DongleException("band reported a maximum object size of 0");
            byte[] bin = img.Bin;
            int total = bin.Length;

            int start = 0;
            // A resume happens only when the band's offset lies within the image and its CRC
            // matches the same prefix of bin.
            if (off > 0 && off <= total && crc == DfuProtocol.Crc32(bin.AsSpan(0, (int)off)))
            {
                // For example, off 10000 with objSize 4096 gives start 8192, so the partly written
                // third object is sent again.
                start = (int)off - (int)off % objSize;   // resume on an object boundary
                // When the band already has everything, e.g. total 8192 with off 8192, start
                // becomes 4096 and the last object is resent so that a final write still happens.
                if (start >= total) start = ((total - 1) / objSize) * objSize;
                if (start > 0) log($"Resuming at byte {start:N0} (band already had {off:N0})");
            }

            // The CRC covers the prefix before start, so each chunk's CRC continues it and equals
            // the CRC of bin[0..end).
            uint runningCrc = DfuProtocol.Crc32(bin.AsSpan(0, start));
            progress(index, count, img.Name, start, total);

            int before = d.DisconnectCount();
            while (start < total)
            {
                CheckCancel();
                // The final chunk may be shorter than objSize.
                int end = Math.Min(start + objSize, total);
                var chunk = bin.AsSpan(start, end - start);
                uint chunkCrc = DfuProtocol.Crc32(chunk, runningCrc);
                Write(DfuProtocol.ObjData, chunk, (uint)end, chunkCrc, $"bytes {start:N0}-{end - 1:N0}");
                runningCrc = chunkCrc;
                start = end;
                progress(index, count, img.Name, start, total);
            }

            // After the last object the band activates the image and drops the link; the link is
            // treated as closed either way.
            log($"{img.Name} sent and verified; the band is activating it");
            // If the band has not dropped the link within the limit of 15 and is still connected,
            // the link is closed here.
            if (!d.WaitDisconnected(before, 15) && d.Connected)
            {
                log("Band stayed connected after the last object; disconnecting");
                d.Disconnect();
            }
            // Forced to false so that Run's finally and the next EnterDfu treat the link as
            // closed.
            d.Connected = false;
        }
    }
}
