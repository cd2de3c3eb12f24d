/*
 * Wires one audio session together. StartAsync picks a transport for the mode, creates an Opus
 * decoder and a jitter buffer, opens the cable writer and starts a dedicated playback thread, all
 * before it starts the transport. Packets arrive on the transport's thread through
 * OnPacketReceived, which pushes Opus payloads into the jitter buffer by sequence number. The
 * playback thread pops them, decodes them to PCM, writes the samples to the cable and reports a
 * peak level. Both threads end on the same cancellation token, and Stop joins the playback thread
 * before the decoder is disposed.
 */
using System.Diagnostics;
using Pririvel.Core.Audio;

namespace Pririvel.Core.Transport;

/// <summary>
/// Менеджер подключения: транспорт + декодер + jitter buffer + CABLE Output.
/// </summary>
public class ConnectionManager : IDisposable
{
    private IPacketTransport? _transport;
    private OpusAudioDecoder? _decoder;
    private JitterBuffer? _jitterBuffer;
    private VBCableWriter? _vbCableWriter;
    private CancellationTokenSource? _cts;
    private Thread? _playbackThread;
    private long _packetsReceived;
    private long _audioFramesPlayed;
    private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "connection.log");

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

    public event Action<ConnectionState>? StateChanged;
    public event Action<string>? Error;
    /// <summary>Уровень сигнала: 0-100% для VU-метра.</summary>
    public event Action<double>? AudioLevelChanged;

    private void Log(string msg)
    {
        try
        {
            // The folder is created on every call and all errors are swallowed, so a logging
            // failure never throws into the transport or playback threads.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    public async Task StartAsync(TransportMode mode)
    {
        _transport?.Dispose();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _packetsReceived = 0;
        _audioFramesPlayed = 0;

        if (mode == TransportMode.Usb)
        {
            Log("Setting up ADB forward...");
            try
            {
                var adbPath = FindAdb();
                if (adbPath != null)
                {
                    // Maps local TCP port 8126 to port 8126 on the device, which is the port
                    // TcpTransport connects to on loopback.
                    var psi = new ProcessStartInfo { FileName = adbPath, Arguments = "forward tcp:8126 tcp:8126", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                    using var adb = Process.Start(psi);
                    // The exit code is not read: "ADB forward OK" is logged once adb exits or its
                    // 5 seconds pass.
                    adb?.WaitForExit(5000);
                    Log("ADB forward OK");
                }
                else
                {
                    Log("ADB not found");
                    // Start continues without ADB, so the USB transport is still created and will
                    // try to connect to a port that was not forwarded.
                    Error?.Invoke("ADB не найден. Для USB нужен ADB в папке tools/adb/");
                }
            }
            catch (Exception ex) { Log("ADB error: " + ex.Message); }
        }

        _transport = mode switch
        {
            TransportMode.WiFi => new WifiTcpTransport(8125),
            TransportMode.Usb => new TcpTransport(),
            TransportMode.Bluetooth => new BluetoothTransport(),
            _ => throw new ArgumentException($"Unknown mode: {mode}"),
        };

        // 48 kHz mono with 20 ms frames, and the jitter buffer is built for the same 20 ms frame
        // size.
        _decoder = new OpusAudioDecoder(48000, 1, 20);
        _jitterBuffer = new JitterBuffer(initialBufferMs: 60, targetBufferMs: 150, frameSizeMs: 20);

        try
        {
            _vbCableWriter = new VBCableWriter(48000, 1);
            _vbCableWriter.Start();
            Log("VBCableWriter started OK");
        }
        catch (VBCableNotFoundException ex)
        {
            // The session is abandoned before the playback thread or the transport is started, and
            // the transport object already created is left unstarted.
            Error?.Invoke(ex.Message);
            SetState(ConnectionState.Disconnected);
            return;
        }
        catch (Exception ex)
        {
            Log("VBCableWriter error: " + ex.Message);
            Error?.Invoke("Ошибка аудио: " + ex.Message);
            SetState(ConnectionState.Disconnected);
            return;
        }

        SetState(ConnectionState.Searching);
        Log("Searching...");

        // Запускаем воспроизведение
        StartPlayback();

        // Handlers are attached before the transport is started below, so an early Connected event
        // or packet is not missed. They run on the transport's own thread, and StateChanged is
        // then raised on that thread.
        _transport.Connected += () => { Log("CONNECTED!"); SetState(ConnectionState.Connected); };
        // On disconnect the playback thread is stopped by cancelling the session token, which the
        // transport shares through its linked source.
        _transport.Disconnected += () => { Log("DISCONNECTED"); SetState(ConnectionState.Disconnected); StopPlayback(); };
        _transport.PacketReceived += OnPacketReceived;
        if (_transport is WifiTcpTransport wifi)
        {
            wifi.ErrorOccurred += msg => { Log("Transport error: " + msg); Error?.Invoke(msg); };
        }
        // Fire-and-forget: StartAsync returns once the transport task is queued, not when a phone
        // connects. State reaches Connected later through the handler above.
        _ = Task.Run(() => _transport.StartAsync(_cts.Token));
    }

    private void OnPacketReceived(byte[] data)
    {
        _packetsReceived++;
        // For example, packets 1 to 5 are logged, then 500, 1000, 1500 and so on.
        if (_packetsReceived <= 5 || _packetsReceived % 500 == 0)
            Log($"Packet #{_packetsReceived}: {data.Length} bytes, first4={BitConverter.ToString(data, 0, Math.Min(4, data.Length))}");

        var header = PacketProtocol.ParseHeader(data);
        if (header is null)
        {
            Log($"Packet #{_packetsReceived}: INVALID HEADER");
            return;
        }

        if (_packetsReceived <= 5)
            Log($"Packet #{_packetsReceived}: type=0x{header.Type:X2} seq={header.Seq}");

        switch (header.Type)
        {
            case PacketProtocol.TypeAudioOpus:
                var payload = PacketProtocol.GetPayload(data);
                _jitterBuffer?.Push(header.Seq, payload);
                break;
            case PacketProtocol.TypeBye:
                // A bye from the phone stops the whole session from inside the transport's read
                // callback.
                Stop();
                break;
        }
    }

    /// <summary>
    /// Отдельный поток воспроизведения: берёт пакеты из jitter buffer → декод → WASAPI.
    /// </summary>
    private void StartPlayback()
    {
        Log("StartPlayback - creating thread");
        // Поток живёт по токену своего подключения, а не по полю, которое меняет следующий StartAsync
        var token = _cts!.Token;
        _playbackThread = new Thread(() =>
        {
            int levelCounter = 0;
            double peakLevel = 0;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    byte[]? frame;
                    // Drains every ready frame before sleeping, and Pop returning null means no
                    // frame is due yet. If the decoder is not set, the loop only idles.
                    while ((frame = _jitterBuffer?.Pop()) is not null && _decoder is not null)
                    {
                        var pcm = _decoder.DecodeRawPcm(frame);
                        _vbCableWriter?.WriteSamples(pcm);
                        _audioFramesPlayed++;

                        // VU-метр: вычисляем уровень каждые 10 фреймов (~200мс)
                        levelCounter++;
                        if (levelCounter >= 10)
                        {
                            levelCounter = 0;
                            double peak = 0;
                            for (int i = 0; i < pcm.Length; i++)
                            {
                                double v = Math.Abs((double)pcm[i]);
                                if (v > peak) peak = v;
                            }
                            // For example, a loudest sample of 16384 gives 16384 / 32768 × 100 =
                            // 50%.
                            peakLevel = (peak / 32768.0) * 100.0;
                            AudioLevelChanged?.Invoke(peakLevel);
                        }

                        if (_audioFramesPlayed == 1)
                            Log($"FIRST AUDIO FRAME! {pcm.Length} samples, level={peakLevel:F0}%");
                        if (_audioFramesPlayed % 500 == 0)
                            Log($"Played {_audioFramesPlayed} frames, buffer={_jitterBuffer?.Count}, level={peakLevel:F0}%");
                    }
                    Thread.Sleep(5);
                }
                catch (Exception ex)
                {
                    // Errors are swallowed and the loop carries on, and only those during the
                    // first few frames are logged. The exception skips the 5 ms sleep, so the next
                    // attempt follows at once.
                    if (_audioFramesPlayed <= 3)
                        Log("Playback error: " + ex.Message);
                }
            }
        });
        _playbackThread.IsBackground = true;
        _playbackThread.Priority = ThreadPriority.Highest;
        _playbackThread.Start();
    }

    private void StopPlayback()
    {
        // Останавливаем поток и ждём его, чтобы декодер не освобождался под ним
        if (_cts is { IsCancellationRequested: false }) _cts.Cancel();
        // Join waits for the loop to see the token, which can take a full drain of the buffer plus
        // one 5 ms sleep.
        _playbackThread?.Join();
        _playbackThread = null;
    }

    public void Stop()
    {
        // Playback is cancelled and joined first, so the decoder and buffer are idle before the
        // transport, writer and decoder are shut down.
        _cts?.Cancel();
        StopPlayback();
        _transport?.Stop();
        _vbCableWriter?.Stop();
        _decoder?.Dispose();
        _jitterBuffer?.Reset();
        SetState(ConnectionState.Disconnected);
    }

    private void SetState(ConnectionState newState)
    {
        // Repeated transitions are collapsed, so a Disconnected from both the transport handler
        // and Stop raises StateChanged once.
        if (State == newState) return;
        State = newState;
        StateChanged?.Invoke(newState);
    }

    public void Dispose()
    {
        Stop();
        _transport?.Dispose();
        _vbCableWriter?.Dispose();
        _decoder?.Dispose();
        _cts?.Dispose();
    }

    private static string? FindAdb()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "tools", "adb", "adb.exe"),
            Path.Combine(baseDir, "adb.exe"),
            "adb.exe"
        };
        foreach (var c in candidates)
        {
            try
            {
                // Candidates are tried in order: tools/adb beside the app, then the app folder,
                // then a bare adb.exe relative to the working directory.
                if (File.Exists(c)) return c;
                if (c == "adb.exe")
                {
                    // Falls back to the Windows where command, which prints each match on PATH on
                    // its own line. The first line is used when it names an existing file.
                    var psi = new ProcessStartInfo { FileName = "where", Arguments = "adb.exe", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                    using var p = Process.Start(psi);
                    var path = p?.StandardOutput.ReadToEnd()?.Trim();
                    p?.WaitForExit(3000);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path.Split('\n')[0].Trim()))
                        return path.Split('\n')[0].Trim();
                }
            }
            catch { }
        }
        return null;
    }
}
