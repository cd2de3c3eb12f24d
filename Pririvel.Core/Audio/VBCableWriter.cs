/*
 * Plays 16-bit PCM into the CABLE Input device. WriteSamples queues samples in a buffered wave
 * provider, and the shared-mode WASAPI output made by Start pulls from it. The constructor throws
 * VBCableNotFoundException when the device is absent, so the failure shows before Start.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Pririvel.Core.Audio;

/// <summary>
/// Воспроизводит PCM в устройство VB-Cable «CABLE Input» (WASAPI); другие программы
/// записывают его с «CABLE Output» как микрофон.
/// </summary>
public class VBCableWriter : IDisposable
{
    private readonly MMDevice _device;
    private readonly BufferedWaveProvider _buffer;
    private WasapiOut? _output;

    public VBCableWriter(int sampleRate, int channels)
    {
        _device = VBCableInstaller.FindCableDevice() ?? throw new VBCableNotFoundException();
        _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels));
    }

    public void Start()
    {
        _output = new WasapiOut(_device, AudioClientShareMode.Shared, true, 50);
        _output.Init(_buffer);
        _output.Play();
    }

    public void WriteSamples(short[] samples)
    {
        // Each sample takes two bytes in the machine's byte order, so 960 samples become 1920
        // bytes.
        var bytes = new byte[samples.Length * sizeof(short)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Stop() => _output?.Stop();

    public void Dispose()
    {
        _output?.Dispose();
        _output = null;
    }
}
