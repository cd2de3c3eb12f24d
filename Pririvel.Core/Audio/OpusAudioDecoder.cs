using Concentus;

namespace Pririvel.Core.Audio;

/// <summary>
/// Декодер Opus → PCM 16 бит (Concentus).
/// </summary>
public class OpusAudioDecoder : IDisposable
{
    private readonly IOpusDecoder _decoder;
    private readonly int _channels;
    private readonly int _frameSize;

    public OpusAudioDecoder(int sampleRate, int channels, int frameMs)
    {
        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        _channels = channels;
        _frameSize = sampleRate * frameMs / 1000;
    }

    /// <summary>Декодирует один Opus-фрейм в PCM (interleaved, если каналов два).</summary>
    public short[] DecodeRawPcm(byte[] frame)
    {
        var pcm = new short[_frameSize * _channels];
        int samples = _decoder.Decode(frame, pcm, _frameSize);
        return pcm[..(samples * _channels)];
    }

    public void Dispose() => _decoder.Dispose();
}
