/*
 * Finds a nearby device that advertises ServiceUuid over RFCOMM, connects to it and turns the byte
 * stream into packets framed by a 4-byte length, raising PacketReceived for each. All of this runs
 * on one thread-pool task started by StartAsync. Stop cancels the shared token source and closes
 * the client, which ends any pending read. Connected is raised once the socket is open.
 * Disconnected is raised from the finally block however the task ends, including when no matching
 * device is found.
 */
using InTheHand.Net;
using InTheHand.Net.Sockets;

namespace Pririvel.Core.Transport;

/// <summary>
/// Bluetooth SPP транспорт (RFCOMM).
/// </summary>
public class BluetoothTransport : IPacketTransport
{
    private BluetoothClient? _btClient;
    private bool _connected;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// The phone must advertise an RFCOMM service with exactly this UUID, because it is used both
    /// to pick the device and as the connection endpoint.
    /// </summary>
    static readonly Guid ServiceUuid = Guid.Parse("a1b2c3d4-e5f6-7890-abcd-ef1234567890");

    public event Action<byte[]>? PacketReceived;
    public event Action? Connected;
    public event Action? Disconnected;

    public async Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await Task.Run(async () =>
        {
            try
            {
                _btClient = new BluetoothClient();
                // DiscoverDevices and Connect are synchronous calls, so they block the pool thread
                // running this task rather than the thread that called StartAsync.
                var devices = _btClient.DiscoverDevices();
                BluetoothDeviceInfo? device = null;
                // Телефон — устройство, которое предлагает наш сервис, а не первое найденное
                foreach (var d in devices)
                {
                    if ((await d.GetRfcommServicesAsync(false)).Contains(ServiceUuid)) { device = d; break; }
                }
                // Disconnected вызовет finally
                if (device == null) return;

                _btClient.Connect(new BluetoothEndPoint(device.DeviceAddress, ServiceUuid));
                _connected = true;
                Connected?.Invoke();

                var stream = _btClient.GetStream();
                var lenBuf = new byte[4];
                while (!_cts.Token.IsCancellationRequested)
                {
                    int read = 0;
                    while (read < 4)
                    {
                        int n = await stream.ReadAsync(lenBuf, read, 4 - read, _cts.Token);
                        if (n == 0) throw new IOException("Connection closed");
                        read += n;
                    }
                    // This uses the same framing as TcpTransport.ReadPacketsAsync: the length is
                    // read in the machine's byte order and only 1 to 65536 is accepted. Any other
                    // value is dropped with only the 4 prefix bytes consumed, so the next four
                    // bytes are read as a new length.
                    int packetLen = BitConverter.ToInt32(lenBuf, 0);
                    if (packetLen > 0 && packetLen <= 65536)
                    {
                        var packetBuf = new byte[packetLen];
                        read = 0;
                        while (read < packetLen)
                        {
                            int n = await stream.ReadAsync(packetBuf, read, packetLen - read, _cts.Token);
                            if (n == 0) throw new IOException("Connection closed");
                            read += n;
                        }
                        PacketReceived?.Invoke(packetBuf);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { _connected = false; Disconnected?.Invoke(); }
        }, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _btClient?.Close();
        _btClient?.Dispose();
        _btClient = null;
        _connected = false;
    }

    public bool IsConnected => _connected;
    public string TransportName => "Bluetooth";

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
    }
}
