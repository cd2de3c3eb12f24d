/*
 * Tests that packets survive a build-and-parse round trip and that JitterBuffer keeps its ordering
 * rules. Each one-byte payload carries its own seq, so the popped frames read back as a list of
 * seqs.
 */
using Pririvel.Core.Audio;
using Pririvel.Core.Transport;

namespace Pririvel.Tests;

public class PacketProtocolTests
{
    [Fact]
    public void BuildThenParse_GivesBackHeaderAndPayload()
    {
        var packet = PacketProtocol.BuildPacket(PacketProtocol.TypeAudioOpus, 7, 140, [1, 2, 3]);

        Assert.Equal(new PacketHeader(PacketProtocol.Version, PacketProtocol.TypeAudioOpus, 7, 140), PacketProtocol.ParseHeader(packet));
        Assert.Equal([1, 2, 3], PacketProtocol.GetPayload(packet));
    }

    [Fact]
    public void WrongMagicOrShortDatagram_IsRejected()
    {
        var packet = PacketProtocol.BuildPacket(PacketProtocol.TypeHeartbeat, 1, 0);
        // Overwriting the first byte breaks the magic, so ParseHeader must answer null, and a
        // buffer one byte shorter than the header is refused too.
        packet[0] = 0x00;

        Assert.Null(PacketProtocol.ParseHeader(packet));
        Assert.Null(PacketProtocol.ParseHeader(new byte[PacketProtocol.HeaderSize - 1]));
    }
}

public class JitterBufferTests
{
    // 60 ms to start, 100 ms at most, 20 ms frames: 3 and 5 frames
    readonly JitterBuffer _buffer = new(initialBufferMs: 60, targetBufferMs: 100, frameSizeMs: 20);

    void Push(params uint[] seqs)
    {
        foreach (var seq in seqs) _buffer.Push(seq, [(byte)seq]);
    }

    List<byte> PopAll()
    {
        var popped = new List<byte>();
        while (_buffer.Pop() is { } frame) popped.Add(frame[0]);
        return popped;
    }

    [Fact]
    public void HoldsFramesBackUntilTheInitialBufferIsIn_ThenHandsThemOutInSeqOrder()
    {
        // Two frames are fewer than the three needed to start, so Pop holds back even though seq 0
        // is present.
        Push(2, 0);
        Assert.Null(_buffer.Pop());

        Push(1);
        Assert.Equal([0, 1, 2], PopAll());
    }

    [Fact]
    public void DropsLateAndRepeatedFrames()
    {
        Push(0, 1, 2, 2);
        Assert.Equal(3, _buffer.Count);
        Assert.Equal([0, 1, 2], PopAll());

        // After 2 is popped the next expected seq is 3, so 1 is late and dropped.
        Push(1, 3);
        Assert.Equal([3], PopAll());
    }

    [Fact]
    public void OverTarget_DropsTheOldest()
    {
        // Seven frames meet a limit of five: pushing 5 drops 0 and pushing 6 drops 1. That moves
        // the next expected seq to 2, which also makes the later push of 1 too late.
        Push(0, 1, 2, 3, 4, 5, 6);

        Assert.Equal([2, 3, 4, 5, 6], PopAll());
        Push(1);
        Assert.Empty(PopAll());
    }

    [Fact]
    public void Reset_EmptiesAndHoldsBackAgain()
    {
        Push(5, 6, 7);
        _buffer.Reset();
        Assert.Equal(0, _buffer.Count);

        Push(0, 1);
        Assert.Null(_buffer.Pop());
    }
}
