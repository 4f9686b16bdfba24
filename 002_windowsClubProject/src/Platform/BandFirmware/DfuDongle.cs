/*
 * Drives the dongle as a request/response link over a byte stream. A background reader thread
 * pulls bytes from the transport and feeds them to one shared frame parser. Each response frame
 * (types 0x80-0xBF) goes into a blocking queue for its type, and every other type is treated as an
 * unsolicited event and passed to listeners. Command sends a frame and waits on the queue for cmd
 * | 0x80, so PING 0x01 is answered on queue 0x81. DISCONNECTED events bump a counter under a
 * monitor, so callers can read the count before an action and then wait for a later disconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace windowsClubProject.Platform.BandFirmware;

/// <summary>
/// Talks to nrf52840dongle_dfu_character.hex over its CDC-ACM port (doc/dfu_protocol.md).
///
/// One command is in flight at a time (host is the single master); the reader thread routes responses
/// by type and forwards unsolicited events. Methods are blocking - run them off the UI thread.
/// </summary>
public sealed class DfuDongle : IDisposable
{
    private readonly IDfuTransport transport;
    private readonly Action<string> log;
    private readonly Thread reader;
    private readonly DfuFrameParser parser = new();
    /// <summary>
    /// Keyed by response type. A queue is created on first use by either the reader or a waiting
    /// Command, so a response that arrives before anyone waits stays queued until a Command for
    /// that type drains or takes it.
    /// </summary>
    private readonly ConcurrentDictionary<byte, BlockingCollection<byte[]>> queues = new();
    /// <summary>
    /// Held for the whole of a locked command, so only one such command waits for a response at a
    /// time. writeLock only guards the write of a single frame, because unlocked commands can send
    /// while cmdLock is held elsewhere.
    /// </summary>
    private readonly object cmdLock = new();
    private readonly object writeLock = new();
    private readonly object discLock = new();
    /// <summary>
    /// Set once by Dispose; the reader uses it to tell a deliberate close from a port failure.
    /// </summary>
    private readonly ManualResetEventSlim closing = new(false);
    /// <summary>
    /// First read failure seen by the reader. Once set, Send and any waiting Command throw instead
    /// of running to their timeout.
    /// </summary>
    private volatile Exception? error;
    /// <summary>
    /// Counts DISCONNECTED events. It only grows and is guarded by discLock.
    /// </summary>
    private int discCount;

    /// <summary>Unsolicited events: (type, payload). Invoked on the reader thread.</summary>
    public event Action<byte?, byte[]>? Event;
    /// <summary>HCI reason from the last DISCONNECTED event (null if the link dropped without one).</summary>
    public byte? LastDisconnectReason { get; private set; }
    /// <summary>True while the dongle reports a central connection.</summary>
    public bool Connected { get; set; }

    public DongleInfo? Info { get; private set; }
    public bool Alive => error is null && !closing.IsSet;

    public DfuDongle(IDfuTransport transport, Action<string>? log = null)
    {
        this.transport = transport;
        this.log = log ?? (_ => { });
        // A background thread, so a blocked read cannot keep the process alive. It starts in the
        // constructor, so events can be raised before Open has finished its ping.
        reader = new Thread(Reader) { Name = "DFU dongle", IsBackground = true };
        reader.Start();
    }

    /// <summary>Open the dongle's CDC port directly (no nrfutil, no HID) and ping it.</summary>
    public static DfuDongle Open(string port, Action<string>? log = null)
    {
        var d = new DfuDongle(new SerialDfuTransport(port), log);
        // Three PING attempts of one second each; the reply fills Info.
        try { d.Info = d.Ping(3); }
        catch
        {
            // On failure the half-built instance is disposed, so its reader thread stops and the
            // port closes before the exception propagates.
            d.Dispose();
            throw;
        }
        return d;
    }

    /// <summary>Shut down the reader and close the port.</summary>
    public void Dispose()
    {
        // closing is set before the transport is closed, so the read that fails because of the
        // close is not recorded as an error. Join waits at most one second for the reader.
        closing.Set();
        try { transport.Close(); } catch { }
        reader.Join(1000);
    }

    private BlockingCollection<byte[]> Queue(byte type) => queues.GetOrAdd(type, _ => new BlockingCollection<byte[]>());

    private void Reader()
    {
        byte[] buf = new byte[4096];
        while (!closing.IsSet)
        {
            int n;
            try { n = transport.Read(buf); }
            catch (Exception e)
            {
                // A read that fails after Dispose began is expected and ends the loop quietly.
                // Otherwise the exception is kept in error, and listeners get a null type with the
                // message as a UTF-8 payload.
                if (!closing.IsSet)
                {
                    error = e;
                    Emit(null, Encoding.UTF8.GetBytes(e.Message));   // let listeners see the failure
                }
                break;
            }
            // A zero or negative count carries no data; the loop reads again.
            if (n <= 0) continue;

            // The parser drops bad-CRC frames without reporting them, so comparing its counter
            // before and after the feed is how a drop reaches the log.
            int before = parser.CrcErrors;
            foreach (var (type, payload) in parser.Feed(buf.AsSpan(0, n)))
            {
                // Only 0x80..0xBF are responses (command | 0x80). Everything else, including the
                // 0xC0+ events, goes to OnEvent.
                if (type is >= 0x80 and < 0xC0) Queue(type).Add(payload);   // response
                else OnEvent(type, payload);                                 // event
            }
            if (parser.CrcErrors != before)
                log("Warning: corrupted frame from dongle dropped");
        }
    }

    private void OnEvent(byte type, byte[] payload)
    {
        if (type == DfuProtocol.EvtDisconnected)
        {
            // Connected, the reason and the counter change together under discLock. PulseAll wakes
            // every WaitDisconnected caller to recheck against its own sinceCount. An empty
            // payload leaves the reason null.
            lock (discLock)
            {
                Connected = false;
                LastDisconnectReason = payload.Length > 0 ? payload[0] : null;
                discCount++;
                Monitor.PulseAll(discLock);
            }
        }
        else if (type == DfuProtocol.EvtFrameError)
        {
            // A FRAME_ERROR with no payload is described as status 0.
            log("Warning: dongle rejected a frame (" +
                DfuProtocol.DescribeStatus(payload.Length > 0 ? payload[0] : (byte)0, null) + ")");
        }
        // Every event still reaches listeners after any handling above, including DISCONNECTED and
        // FRAME_ERROR.
        Emit(type, payload);
    }

    private void Emit(byte? type, byte[] payload)
    {
        // Each listener is called on its own, so one that throws is logged and the others still
        // run. An exception escaping here would end the reader thread.
        foreach (var l in Event?.GetInvocationList() ?? [])
            try { ((Action<byte?, byte[]>)l)(type, payload); }
            catch (Exception e) { log("listener error: " + e.Message); }
    }

    private void Send(byte type, byte[] payload)
    {
        if (error is not null) throw new DongleException("serial port failed: " + error.Message);
        byte[] frame = DfuProtocol.EncodeFrame(type, payload);
        lock (writeLock) transport.Write(frame);
    }

    /// <summary>Send a command and wait for its response. Throws if the dongle reports a non-OK status.</summary>
    private (byte Status, byte[] Data) Command(byte cmd, byte[]? payload = null, double timeoutS = 5, bool check = true, bool locked = true)
    {
        payload ??= [];
        bool held = false;
        try
        {
            if (locked)
            {
                // Waits up to timeoutS for the lock, then fails. held records whether finally must
                // release it. With locked false the lock is skipped, which lets PING, SCAN_STOP
                // and DISCONNECT go out while another command is waiting.
                Monitor.TryEnter(cmdLock, TimeSpan.FromSeconds(timeoutS), ref held);
                if (!held) throw new DongleException(DfuProtocol.CmdName(cmd) + ": another command is still running");
            }
            var q = Queue((byte)(cmd | 0x80));
            // Runs before Send, so any response taken below arrived after the queue was emptied.
            while (q.TryTake(out _)) { }   // drop stale responses from a command that timed out earlier
            Send(cmd, payload);
            var deadline = DateTime.UtcNow.AddSeconds(timeoutS);
            byte[]? resp;
            // Polls in 200 ms slices so a reader failure or the deadline can end the wait. The
            // deadline starts after the send, so a locked call can take up to twice timeoutS in
            // all: with the default 5, up to about 10 s.
            while (!q.TryTake(out resp, 200))
            {
                if (error is not null) throw new DongleException("serial port failed: " + error.Message);
                if (DateTime.UtcNow > deadline) throw new DongleException($"no response to {DfuProtocol.CmdName(cmd)} within {timeoutS:0} s");
            }
            // Response layout: byte 0 is the status and the rest is the data or failure detail.
            if (resp.Length == 0) throw new DongleException("empty response to " + DfuProtocol.CmdName(cmd));
            byte status = resp[0];
            byte[] data = resp[1..];
            // With check false, non-OK statuses are returned for the caller to judge, as
            // WriteObject does.
            if (check && status != DfuProtocol.StOk)
                throw new DongleCommandException(cmd, status, data);
            return (status, data);
        }
        finally
        {
            if (held) Monitor.Exit(cmdLock);
        }
    }

    // ---- Commands ----

    /// <summary>Retries small: a command sent while an object is in flight errors out, so keep failover fast.</summary>
    public DongleInfo Ping(int retries = 1)
    {
        Exception? last = null;
        for (int i = 0; i < retries; i++)
        {
            try
            {
                // Unlocked and one second per try, so a ping can go out even while a long command
                // holds cmdLock. Reply bytes: 0 as is, 1 and 2 as "major.minor" text, 3-4 as a
                // little-endian ushort.
                var d = Command(DfuProtocol.CmdPing, timeoutS: 1, locked: false).Data;
                return new DongleInfo(d[0], $"{d[1]}.{d[2]}", BitConverter.ToUInt16(d, 3));
            }
            catch (DongleException e) { last = e; }
        }
        // last holds the message from the final attempt. With retries 0 the loop never runs and
        // the parentheses are empty.
        throw new DongleException("dongle not responding (" + last?.Message + "). Is this the DFU master dongle?");
    }

    /// <summary>Start scanning. timeoutS 0 = until stopped, active = request SCAN_RSP (WHOAMI device name).
    /// A non-empty namePrefix is sent along so the dongle can report only matching devices.</summary>
    public void ScanStart(int timeoutS = 0, bool active = true, string namePrefix = "")
    {
        // Payload: timeout byte, active flag, then the prefix as UTF-8 with no length byte, so its
        // length is implied by the frame length. The cast keeps only the low 8 bits of timeoutS.
        var payload = new List<byte> { (byte)timeoutS, (byte)(active ? 1 : 0) };
        payload.AddRange(Encoding.UTF8.GetBytes(namePrefix ?? ""));
        Command(DfuProtocol.CmdScanStart, payload.ToArray());
    }

    public void ScanStop() => Command(DfuProtocol.CmdScanStop, locked: false);   // safe to send mid-scan without racing

    /// <summary>Central connect. Times out early if the address isn't advertising - call ScanStop first.</summary>
    public (int Mtu, byte Bond) Connect(DfuAddress address, int timeoutS = 5)
    {
        // Payload: address type, the six address bytes low octet first, then the dongle-side
        // timeout in seconds.
        var payload = new byte[8];
        payload[0] = address.Type;
        Array.Copy(address.Raw, 0, payload, 1, 6);
        payload[7] = (byte)timeoutS;
        // The host waits 20 s longer than the timeout it gives the dongle: timeoutS 5 gives the
        // dongle 5 s and the host 25 s, leaving time for the dongle to report its own failure.
        // Reply: bytes 0-1 are the MTU, little-endian, and byte 2 is the bond value.
        var d = Command(DfuProtocol.CmdConnect, payload, timeoutS + 20).Data;
        Connected = true;
        return (BitConverter.ToUInt16(d, 0), d[2]);
    }

    public void Disconnect()
    {
        // Unlocked, so it can go out while another command still waits. Connected is cleared here
        // only on success, but the DISCONNECTED event clears it as well.
        Command(DfuProtocol.CmdDisconnect, timeoutS: 8, locked: false);
        Connected = false;
    }

    /// <summary>Ask the connected device to reboot into its Nordic DFU bootloader. The link then drops
    /// (STATUS 10) and the caller should reconnect to the bootloader address from a scan.</summary>
    public void EnterBootloader() => Command(DfuProtocol.CmdEnterBootloader, timeoutS: 20);

    /// <summary>
    /// PRN is sent as two little-endian bytes; the cast keeps the low 16 bits.
    /// </summary>
    public void SetPrn(int prn) => Command(DfuProtocol.CmdDfuSetPrn, BitConverter.GetBytes((ushort)prn));

    /// <summary>Select command/data object. Returns (max size, offset, crc) - offset/crc reflect resumable state.</summary>
    public (uint MaxSize, uint Offset, uint Crc) Select(byte objType)
    {
        // Allows 20 s. The reply holds three little-endian uint32 values at offsets 0, 4 and 8.
        var d = Command(DfuProtocol.CmdDfuSelect, [objType], 20).Data;
        return (BitConverter.ToUInt32(d, 0), BitConverter.ToUInt32(d, 4), BitConverter.ToUInt32(d, 8));
    }

    /// <summary>Write one object.
    /// Returns (status, offset, crc); status CrcMismatch means the target's CRC didn't match expectedCrc.</summary>
    public (byte Status, uint Offset, uint Crc) WriteObject(byte objType, ReadOnlySpan<byte> data,
        uint expectedOffset, uint expectedCrc)
    {
        // The 4096 limit keeps the frame within MaxFrameLen: 1 type byte + 9 header bytes + 4096 =
        // 4106.
        if (data.Length is < 1 or > DfuProtocol.MaxObjectSize)
            throw new ArgumentException($"object must be 1..{DfuProtocol.MaxObjectSize} bytes");
        // Payload: object type, expected offset (4 bytes), expected CRC (4 bytes), then the data.
        // TryWriteBytes uses machine byte order, which gives the little-endian wire layout on
        // little-endian hosts.
        var payload = new byte[9 + data.Length];
        payload[0] = objType;
        BitConverter.TryWriteBytes(payload.AsSpan(1), expectedOffset);
        BitConverter.TryWriteBytes(payload.AsSpan(5), expectedCrc);
        data.CopyTo(payload.AsSpan(9));
        // check is false so a CRC mismatch comes back as a value the caller can act on; every
        // other non-OK status is thrown just below.
        var (status, resp) = Command(DfuProtocol.CmdDfuWriteObject, payload, timeoutS: 40, check: false);
        if (status is not (DfuProtocol.StOk or DfuProtocol.StCrcMismatch))
            throw new DongleCommandException(DfuProtocol.CmdDfuWriteObject, status, resp);
        // A reply shorter than 8 data bytes yields offset and CRC 0.
        if (resp.Length < 8) return (status, 0, 0);
        return (status, BitConverter.ToUInt32(resp, 0), BitConverter.ToUInt32(resp, 4));
    }

    // ---- Link lifecycle helpers ----

    public int DisconnectCount()
    {
        lock (discLock) return discCount;
    }

    /// <summary>Wait for a DISCONNECTED event after position `sinceCount` (from DisconnectCount()).</summary>
    public bool WaitDisconnected(int sinceCount, double timeoutS)
    {
        // Read DisconnectCount before the action that may drop the link, then pass it here. A
        // disconnect that lands between the two calls still counts, because the counter only
        // grows.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutS);
        lock (discLock)
        {
            while (discCount <= sinceCount)
            {
                // The remaining time is recomputed after every wake, since PulseAll wakes all
                // waiters and Wait can return early. Returns true at once if the count already
                // passed sinceCount on entry.
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(discLock, left);
            }
            return true;
        }
    }
}
