/*
 * Listens on every local interface at the given port, accepts one phone and reads length-prefixed
 * packets until cancellation, disconnection or a socket error, raising Connected, PacketReceived
 * and Disconnected in that order. StartAsync runs the whole session, so its task stays pending
 * while connected. Stop cancels the linked token and closes the listener and the client, which
 * ends that task through one of the caught exceptions.
 */
using System.Net;
using System.Net.Sockets;

namespace Pririvel.Core.Transport;

/// <summary>
/// Wi-Fi транспорт: ПК слушает порт, телефон подключается к нему по TCP.
/// Кадры те же, что у TcpTransport: [длина(4)][пакет].
/// </summary>
public class WifiTcpTransport : IPacketTransport
{
    private readonly int _port;
    private TcpListener? _listener;
    private TcpClient? _tcpClient;
    private bool _connected;
    private CancellationTokenSource? _cts;

    public event Action<byte[]>? PacketReceived;
    public event Action? Connected;
    public event Action? Disconnected;
    /// <summary>Порт не удалось открыть (например, он занят).</summary>
    public event Action<string>? ErrorOccurred;

    public WifiTcpTransport(int port)
    {
        _port = port;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _listener = new TcpListener(IPAddress.Any, _port);
            try { _listener.Start(); }
            catch (SocketException ex)
            {
                // After this return the finally block still runs, so Disconnected follows
                // ErrorOccurred even though no phone ever connected.
                ErrorOccurred?.Invoke($"Порт {_port} недоступен: {ex.Message}");
                return;
            }

            // Only one client is accepted, and the listener is stopped in finally, so a second
            // phone cannot connect during this session.
            _tcpClient = await _listener.AcceptTcpClientAsync(_cts.Token);
            _tcpClient.NoDelay = true;
            _connected = true;
            Connected?.Invoke();

            await TcpTransport.ReadPacketsAsync(_tcpClient.GetStream(), packet => PacketReceived?.Invoke(packet), _cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
        finally
        {
            _listener?.Stop();
            _connected = false;
            Disconnected?.Invoke();
        }
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
        _tcpClient?.Close();
        _tcpClient?.Dispose();
        _tcpClient = null;
        _connected = false;
    }

    public bool IsConnected => _connected;
    public string TransportName => "Wi-Fi (TCP)";

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
}
