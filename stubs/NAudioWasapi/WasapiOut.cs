// Stand-in for NAudio.Wasapi's WasapiOut (Windows WASAPI playback), used off Windows.
// Plays into the stand-in "CABLE Input": reads the wave provider at real-time pace, as a sound
// card would, and writes what it reads to the device's WAV file (NAudio.Core's WaveFileWriter).
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiOut : IDisposable
{
    private readonly MMDevice _device;
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile bool _playing;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        _device = device;
    }

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        _playing = true;
        _thread = new Thread(PlayLoop) { IsBackground = true };
        _thread.Start();
    }

    private void PlayLoop()
    {
        var format = _source!.WaveFormat;
        using var writer = new WaveFileWriter(_device.WavPath, format);
        var buffer = new byte[format.AverageBytesPerSecond];
        var clock = Stopwatch.StartNew();
        long played = 0;
        while (_playing)
        {
            Thread.Sleep(10);
            long due = clock.ElapsedMilliseconds * format.AverageBytesPerSecond / 1000;
            int count = (int)Math.Min(buffer.Length, due - played);
            count -= count % format.BlockAlign;
            if (count <= 0) continue;
            int read = _source.Read(buffer, 0, count);
            writer.Write(buffer, 0, read);
            played += count;
        }
    }

    public void Stop()
    {
        _playing = false;
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => Stop();
}
