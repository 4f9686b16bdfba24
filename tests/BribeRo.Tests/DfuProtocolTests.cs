/*
 * The band firmware dongle's frames: what DfuProtocol encodes comes back out of DfuFrameParser
 * with its CRC checked, across split reads, noise and a corrupted frame, and a DfuDongle reads a
 * reply through an IDfuTransport that hands the bytes over a few at a time. The CRC-32 that
 * DfuRunner carries from one object to the next is continued the zlib way.
 */
using System.Collections.Concurrent;
using System.Text;
using windowsClubProject.Platform.BandFirmware;
using Xunit;

namespace BribeRo.Tests;

public class DfuProtocolTests
{
    [Theory]
    [InlineData(4105)]
    public void FramesRoundTripThroughNoiseSplitsAndACorruptedFrame(int length)
    {
        byte[] payload = Enumerable.Range(0, length).Select(i => (byte)(i % 0xA5)).ToArray();
        byte[] frame = DfuProtocol.EncodeFrame(DfuProtocol.CmdDfuWriteObject, payload);
        byte[] bad = (byte[])frame.Clone();
        bad[^1] ^= 0x01;
        byte[] stream = [0x00, 0xA5, 0x00, .. bad, 0x13, .. frame];

        var parser = new DfuFrameParser();
        var frames = new List<(byte Type, byte[] Payload)>();
        for (int at = 0; at < stream.Length; at += 5)
            frames.AddRange(parser.Feed(stream.AsSpan(at, Math.Min(5, stream.Length - at))));

        var only = Assert.Single(frames);
        Assert.Equal(DfuProtocol.CmdDfuWriteObject, only.Type);
        Assert.Equal(payload, only.Payload);
        Assert.Equal(1, parser.CrcErrors);
    }

    [Fact]
    public void ChecksumsMatchTheirStandardCheckValues()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x29B1, DfuProtocol.Crc16(check));
        Assert.Equal(0xCBF43926u, DfuProtocol.Crc32(check));
        Assert.Equal(0xCBF43926u, DfuProtocol.Crc32(check.AsSpan(4), DfuProtocol.Crc32(check.AsSpan(0, 4))));
    }

    [Fact]
    public void DongleReadsItsPingReplyThroughTheTransport()
    {
        var transport = new ScriptedTransport();
        using var dongle = new DfuDongle(transport);
        var info = dongle.Ping(1);
        Assert.Equal(new DongleInfo(1, "2.3", 4096), info);
        Assert.Equal(DfuProtocol.EncodeFrame(DfuProtocol.CmdPing, []), transport.Written.Single());
    }

    /// <summary>
    /// Answers a PING frame with a reply frame (status OK, protocol 1, firmware 2.3, objects up to
    /// 4096 bytes), handed back three bytes per read after a stray byte.
    /// </summary>
    sealed class ScriptedTransport : IDfuTransport
    {
        readonly ConcurrentQueue<byte> pending = new();
        readonly DfuFrameParser parser = new();
        public List<byte[]> Written { get; } = [];

        public int Read(byte[] buffer)
        {
            int n = 0;
            while (n < 3 && pending.TryDequeue(out byte b)) buffer[n++] = b;
            if (n == 0) Thread.Sleep(5);
            return n;
        }

        public void Write(byte[] data)
        {
            Written.Add(data);
            foreach (var (type, _) in parser.Feed(data))
                if (type == DfuProtocol.CmdPing)
                    foreach (byte b in (byte[])[0x42, .. DfuProtocol.EncodeFrame(0x81, [0, 1, 2, 3, 0x00, 0x10])])
                        pending.Enqueue(b);
        }

        public void Close() { }
    }
}
