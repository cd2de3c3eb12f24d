using System.Net.Sockets;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;
using Pririvel.Core.Transport;

// The tests share the process environment (PRIRIVEL_*), fixed ports and the licence file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pririvel.Tests;

/// <summary>The phone's side: a tone in Opus frames, sent as the phone sends them.</summary>
static class Phone
{
    public const int ToneHz = 440;
    const int SampleRate = 48000, FrameSamples = 960; // 20 ms

    /// <summary>Sends frames of a tone at real-time pace, lets them play out, then says Bye.</summary>
    public static async Task SendToneAsync(NetworkStream stream, int frames = 40)
    {
        using var encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
        var pcm = new short[FrameSamples];
        var opus = new byte[4000];
        for (uint seq = 0; seq < frames; seq++)
        {
            for (int i = 0; i < FrameSamples; i++)
                pcm[i] = (short)(16000 * Math.Sin(2 * Math.PI * ToneHz * (seq * FrameSamples + i) / SampleRate));
            int length = encoder.Encode(pcm, FrameSamples, opus, opus.Length);
            await SendAsync(stream, PacketProtocol.BuildPacket(PacketProtocol.TypeAudioOpus, seq, seq * 20, opus[..length]));
            await Task.Delay(20);
        }
        await Task.Delay(500);
        await SendAsync(stream, PacketProtocol.BuildPacket(PacketProtocol.TypeBye, (uint)frames, (uint)frames * 20));
    }

    static async Task SendAsync(NetworkStream stream, byte[] packet)
    {
        await stream.WriteAsync(BitConverter.GetBytes(packet.Length));
        await stream.WriteAsync(packet);
    }

    /// <summary>How many 20 ms windows of the WAV hold the tone.</summary>
    public static int ToneWindows(string wavPath)
    {
        using var reader = new WaveFileReader(wavPath);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);

        int windows = samples.Length / FrameSamples, toneWindows = 0;
        for (int w = 0; w < windows; w++)
        {
            var window = samples.AsSpan(w * FrameSamples, FrameSamples);
            int crossings = 0, peak = 0;
            for (int i = 1; i < window.Length; i++)
            {
                if (window[i - 1] < 0 && window[i] >= 0) crossings++;
                peak = Math.Max(peak, Math.Abs((int)window[i]));
            }
            // 440 Hz crosses upward 8.8 times in 20 ms
            if (peak > 8000 && Math.Abs(crossings - ToneHz / 50.0) <= 1.5) toneWindows++;
        }
        return toneWindows;
    }
}
