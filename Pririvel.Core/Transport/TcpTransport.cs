/*
 * Connects to the loopback port that ADB forwards to the phone and reads length-prefixed packets
 * on a thread-pool task, raising PacketReceived for each. Its own token source is linked to the
 * caller's token, so either cancelling that token or calling Stop ends the read loop. Stop also
 * closes the client, which breaks a pending read. Disconnected is raised from the finally block
 * however the task ends.
 */
using System.Net;
using System.Net.Sockets;

namespace Pririvel.Core.Transport;

/// <summary>
/// TCP транспорт через ADB forward — работает по USB.
/// ADB: adb forward tcp:8126 tcp:8126 → TCP к localhost:8126 форвардится на телефон.
/// </summary>
public class TcpTransport : IPacketTransport
{
    private readonly int _port;
    private TcpClient? _tcpClient;
    private bool _connected;
    private CancellationTokenSource? _cts;

    public event Action<byte[]>? PacketReceived;
    public event Action? Connected;
    public event Action? Disconnected;

    /// <summary>
    /// 8126 matches the port in the adb forward command issued by ConnectionManager.
    /// </summary>
    public TcpTransport(int port = 8126)
    {
        _port = port;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // If ct is already cancelled, Task.Run never starts the delegate. Neither Connected nor
        // Disconnected is then raised, and the await throws OperationCanceledException.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Запускаем в отдельном потоке — НЕ блокируем async тредпул
        await Task.Run(async () =>
        {
            try
            {
                _tcpClient = new TcpClient();
                _tcpClient.NoDelay = true;
                await _tcpClient.ConnectAsync(IPAddress.Loopback, _port, _cts.Token);
                _connected = true;
                Connected?.Invoke();

                await ReadPacketsAsync(_tcpClient.GetStream(), packet => PacketReceived?.Invoke(packet), _cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                _connected = false;
                Disconnected?.Invoke();
            }
        }, _cts.Token);
    }

    /// <summary>
    /// Читает пакеты из потока: [длина(4)][пакет], пока поток не закроется или не будет отмены.
    /// </summary>
    internal static async Task ReadPacketsAsync(Stream stream, Action<byte[]> onPacket, CancellationToken ct)
    {
        var lenBuf = new byte[4];

        while (!ct.IsCancellationRequested)
        {
            int read = 0;
            while (read < 4)
            {
                // ReadAsync may return fewer bytes than asked for, so the loop accumulates until
                // all four bytes are in. A return of 0 means the peer closed the stream.
                int n = await stream.ReadAsync(lenBuf, read, 4 - read, ct);
                if (n == 0) throw new IOException("Connection closed");
                read += n;
            }
            // For example, prefix bytes 2C 01 00 00 give 300 on a little-endian machine, and 300
            // bytes are then read as one packet. A value of 0, a negative value or anything above
            // 65536 is dropped without consuming more bytes, so the next four bytes are taken as
            // the next length.
            int packetLen = BitConverter.ToInt32(lenBuf, 0);
            if (packetLen > 0 && packetLen <= 65536)
            {
                var packetBuf = new byte[packetLen];
                read = 0;
                while (read < packetLen)
                {
                    int n = await stream.ReadAsync(packetBuf, read, packetLen - read, ct);
                    if (n == 0) throw new IOException("Connection closed");
                    read += n;
                }
                onPacket(packetBuf);
            }
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _tcpClient?.Close();
        _tcpClient?.Dispose();
        _tcpClient = null;
        _connected = false;
    }

    public bool IsConnected => _connected;
    public string TransportName => "USB (TCP)";

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
}
