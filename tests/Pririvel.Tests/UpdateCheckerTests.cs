/*
 * Runs UpdateChecker against the local update server on a free loopback port chosen per test,
 * which PRIRIVEL_UPDATE_SERVER points it to. Each test starts with the licence file deleted and
 * its initial validity granted, so every case begins from a first launch. Because the server
 * answers validDays 0, a test can watch the licence lapse after a reply.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Pririvel.Core.Updates;
using Pririvel.Stubs.UpdateServer;

namespace Pririvel.Tests;

/// <summary>UpdateChecker against the update-server stand-in, each test from a first launch.</summary>
public class UpdateCheckerTests : IDisposable
{
    static readonly string LicenseFile = Path.Combine(AppContext.BaseDirectory, "pririvel_license.json");
    readonly string _zipPath = Path.Combine(Path.GetTempPath(), $"pririvel-update-{Guid.NewGuid():N}.zip");
    readonly int _port = FreePort();
    StubUpdateServer? _server;

    public UpdateCheckerTests()
    {
        // The licence file sits beside the test binaries and every test uses it, so it is removed
        // before the grant and again after each test.
        File.Delete(LicenseFile);
        Environment.SetEnvironmentVariable("PRIRIVEL_UPDATE_SERVER", $"http://127.0.0.1:{_port}");
        UpdateChecker.GrantInitialValidity();
    }

    public void Dispose()
    {
        _server?.Dispose();
        Environment.SetEnvironmentVariable("PRIRIVEL_UPDATE_SERVER", null);
        File.Delete(LicenseFile);
        File.Delete(_zipPath);
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is read back and released for
        // the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    void StartServer(int latestVersionCode) =>
        _server = new StubUpdateServer(_port, latestVersionCode, "1.9.0", _zipPath);

    [Fact]
    public void FirstLaunch_Grants30Days()
    {
        Assert.True(UpdateChecker.IsValid());
        Assert.InRange(UpdateChecker.DaysRemaining(), 29, 30);
    }

    [Fact]
    public async Task NewerVersion_AnswersUpdateAvailable_AndTheRefusedLicenceNoLongerHolds()
    {
        // Latest code 10 gives an update and 9 does not, so the app asks with 9; the validDays of
        // 0 in the same reply then voids the licence.
        StartServer(latestVersionCode: 10);

        var result = await UpdateChecker.CheckAsync();

        Assert.Equal(UpdateStatus.UpdateAvailable, result.Status);
        Assert.Equal("Доступна версия 1.9.0", result.Message);
        Assert.False(UpdateChecker.IsValid());
    }

    [Fact]
    public async Task SameVersion_AnswersUpToDate()
    {
        StartServer(latestVersionCode: 9);

        Assert.Equal(UpdateStatus.UpToDate, (await UpdateChecker.CheckAsync()).Status);
    }

    [Fact]
    public async Task NoServer_AnswersNoConnection_AndLeavesTheLicenceAsItWas()
    {
        // With no server started nothing listens on the port, and the licence file must come back
        // byte for byte unchanged.
        var licence = File.ReadAllText(LicenseFile);

        Assert.Equal(UpdateStatus.NoConnection, (await UpdateChecker.CheckAsync()).Status);
        Assert.Equal(licence, File.ReadAllText(LicenseFile));
        Assert.True(UpdateChecker.IsValid());
    }

    [Fact]
    public async Task DownloadAndInstall_DownloadsAndUnpacksTheUpdate()
    {
        // Builds a one-entry zip for the server to send, and the test then reads that entry back
        // from Pririvel_update in the temp folder.
        using (var zip = ZipFile.Open(_zipPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Pririvel.App.dll").Open()))
            writer.Write("new build");
        StartServer(latestVersionCode: 10);

        await UpdateChecker.DownloadAndInstallAsync();

        // The batch script it then starts is Windows' part
        Assert.Equal("new build", File.ReadAllText(Path.Combine(Path.GetTempPath(), "Pririvel_update", "Pririvel.App.dll")));
    }
}
