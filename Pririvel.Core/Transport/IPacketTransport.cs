/*
 * Defines a disposable packet transport that starts asynchronously under a cancellation token,
 * stops synchronously and raises events for byte packets and connection changes.
 */
namespace Pririvel.Core.Transport;

public enum ConnectionState
{
    Disconnected,
    Searching,
    Connected,
    Reconnecting
}

public interface IPacketTransport : IDisposable
{
    Task StartAsync(CancellationToken ct);
    void Stop();
    event Action<byte[]> PacketReceived;
    event Action Connected;
    event Action Disconnected;
    bool IsConnected { get; }
    string TransportName { get; }
}

/// <summary>
/// Names three selectable transport kinds.
/// </summary>
public enum TransportMode { WiFi, Usb, Bluetooth }
