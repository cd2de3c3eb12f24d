/*
 * Drives ConnectionManager end to end with the test acting as the phone. For Wi-Fi the test
 * connects to the PC on port 8125; for USB it listens on 8126, where the PC connects. It sends a
 * 440 Hz tone in Opus frames and then checks the state changes, the peak level and the WAV file
 * written by the CABLE Input device. Each test gets its own WAV path through PRIRIVEL_CABLE_WAV,
 * which is set before the manager starts and cleared on dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Pririvel.Core.Audio;
using Pririvel.Core.Transport;

namespace Pririvel.Tests;

/// <summary>ConnectionManager as the program uses it, with the test as the phone and the stand-in "CABLE Input" on.</summary>
public class StreamingTests : IDisposable
{
    readonly string _wavPath = Path.Combine(Path.GetTempPath(), $"pririvel-cable-{Guid.NewGuid():N}.wav");
    readonly ConnectionManager _manager = new();
    readonly List<ConnectionState> _states = [];
    readonly List<string> _errors = [];
    double _level;

    public StreamingTests()
    {
        Environment.SetEnvironmentVariable("PRIRIVEL_CABLE_WAV", _wavPath);
        // The list is locked because state changes can arrive on another thread while the
        // assertion reads it under the same lock.
        _manager.StateChanged += state => { lock (_states) _states.Add(state); };
        _manager.Error += _errors.Add;
        // Keeps the highest level seen over the whole session, which the assertion needs above 20.
        _manager.AudioLevelChanged += level => _level = Math.Max(_level, level);
    }

    public void Dispose()
    {
        _manager.Dispose();
        Environment.SetEnvironmentVariable("PRIRIVEL_CABLE_WAV", null);
        File.Delete(_wavPath);
    }

    [Fact]
    public async Task WiFi_ThePhoneConnectsToThePcAndItsToneReachesCableInput()
    {
        await _manager.StartAsync(TransportMode.WiFi);

        using var phone = await ConnectPhoneAsync();
        await Phone.SendToneAsync(phone.GetStream());

        AssertStreamedAndEnded();
    }

    [Fact]
    public async Task WiFi_PhoneDropsWithoutBye_PlaybackEndsWithTheConnection()
    {
        await _manager.StartAsync(TransportMode.WiFi);
        var playback = PlaybackThread();

        (await ConnectPhoneAsync()).Dispose();

        // Connecting and closing without any packet or Bye must end the playback thread within 5
        // seconds.
        Assert.True(playback.Join(TimeSpan.FromSeconds(5)), "playback outlived the connection");
        Assert.Equal(ConnectionState.Disconnected, _manager.State);
    }

    [Fact]
    public async Task Usb_ThePcConnectsThroughAdbForwardAndTheToneReachesCableInput()
    {
        var phone = new TcpListener(IPAddress.Loopback, 8126);
        phone.Start();
        try
        {
            await _manager.StartAsync(TransportMode.Usb);
            using var connection = await phone.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            await Phone.SendToneAsync(connection.GetStream());
        }
        finally { phone.Stop(); }

        // The missing ADB is reported as an error, yet the PC still reaches the listener on 8126
        // and the tone is streamed.
        Assert.Contains(_errors, e => e.StartsWith("ADB не найден"));
        AssertStreamedAndEnded();
    }

    [Fact]
    public async Task NoCableDevice_StartReportsVBCableMissingAndStaysDisconnected()
    {
        Environment.SetEnvironmentVariable("PRIRIVEL_CABLE_WAV", null);

        await _manager.StartAsync(TransportMode.WiFi);

        // The only error is the missing-driver message, and no state change is raised at all.
        Assert.Equal([new VBCableNotFoundException().Message], _errors);
        Assert.Equal(ConnectionState.Disconnected, _manager.State);
        Assert.Empty(_states);
    }

    static async Task<TcpClient> ConnectPhoneAsync()
    {
        var phone = new TcpClient();
        // Retries up to 50 times, 100 ms apart, while nothing listens yet; the 51st failure
        // propagates.
        for (int tries = 0; !phone.Connected; tries++)
        {
            try { await phone.ConnectAsync(IPAddress.Loopback, 8125); }
            catch (SocketException) when (tries < 50) { await Task.Delay(100); }
        }
        return phone;
    }

    /// <summary>
    /// Reads the private _playbackThread field by reflection, right after StartAsync and before any
    /// phone connects.
    /// </summary>
    Thread PlaybackThread() => (Thread)typeof(ConnectionManager)
        .GetField("_playbackThread", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_manager)!;

    void AssertStreamedAndEnded()
    {
        // Bye stops the connection, and with it the device, which closes its WAV file
        for (int i = 0; i < 50 && _manager.State != ConnectionState.Disconnected; i++) Thread.Sleep(100);
        lock (_states)
            Assert.Equal([ConnectionState.Searching, ConnectionState.Connected, ConnectionState.Disconnected], _states);
        Assert.True(_level > 20, $"level {_level}");
        // At least 25 of the 40 sent 20 ms frames must show up as tone windows in the file.
        Assert.True(Phone.ToneWindows(_wavPath) >= 25, "the device's file does not hold the tone");
    }
}
