/*
 * Unit tests for two core pieces: how many packets the packet writer emits from its four-argument
 * constructor, and reading whole transport packets from a stream that returns them a few bytes at
 * a time.
 */
using Meltalor.Core;
using Xunit;

namespace Meltalor.Tests;

public class CoreTests
{
    /// <summary>A stream that hands out at most 7 bytes a read, as a pipe or a socket may.</summary>
    sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Both Read overloads are capped, so the packet reader gets short reads whichever overload
        /// it calls.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 7));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 7)]);
    }

    [Fact]
    public void PacketWriter_FourArgumentConstructor_PadsTheBoxAndAddsParity()
    {
        var stream = new MemoryStream();
        // The stream length is checked only after the using block disposes the writer, so anything
        // the writer emits when disposed is counted.
        using (var writer = new LiPacketWriter(stream, 0x100, 2, 4))
        {
            for (var i = 0; i < 3; i++)
                writer.write(new LiPacket { payloadType = LiPacketPayloadType.cluster });
        }

        // 2 blocks of 4 data packets, then one parity block of 4
        Assert.Equal(12 * TsPacket.packetLength, stream.Length);
    }

    [Fact]
    public void TsPacket_ReadsWholePacketsFromShortReadsThenEndOfStream()
    {
        var packet = new TsPacket(false) { PID = 0x123, contains_payload = true };
        new Random(1).NextBytes(packet.payload);
        // The stream holds two copies of the packet back to back. After two full reads it is at
        // its end, so a third read must throw rather than return a partial packet.
        using var stream = new TrickleStream(packet.buffer.Concat(packet.buffer).ToArray());

        for (var i = 0; i < 2; i++)
        {
            var read = new TsPacket(stream);
            Assert.Equal(0x123, read.PID);
            Assert.Equal(packet.payload, read.payload);
        }
        Assert.Throws<EndOfStreamException>(() => new TsPacket(stream));
    }
}
