// Stand-in for the update and licence server that UpdateChecker calls, bound to 127.0.0.1 only.
// GET /api/check?platform=…&versionCode=… answers {"needsUpdate", "validDays", "latestVersionName"},
// needsUpdate from the versionCode asked against its latest; GET /api/download/{platform} sends
// the zip it was given. As a licence server it always refuses: validDays is 0.
using System.Net;
using System.Text.Json;

namespace Pririvel.Stubs.UpdateServer;

public sealed class StubUpdateServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly int _latestVersionCode;
    private readonly string _latestVersionName;
    private readonly string _zipPath;

    public StubUpdateServer(int port, int latestVersionCode, string latestVersionName, string zipPath)
    {
        _latestVersionCode = latestVersionCode;
        _latestVersionName = latestVersionName;
        _zipPath = zipPath;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // Dispose closed the listener

            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            byte[] body;
            if (path == "/api/check" && int.TryParse(context.Request.QueryString["versionCode"], out var asked))
            {
                body = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    needsUpdate = asked < _latestVersionCode,
                    validDays = 0,
                    latestVersionName = _latestVersionName
                });
                response.ContentType = "application/json";
            }
            else if (path.StartsWith("/api/download/"))
            {
                body = await File.ReadAllBytesAsync(_zipPath);
                response.ContentType = "application/zip";
            }
            else
            {
                response.StatusCode = 404;
                continue;
            }
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
    }

    public void Dispose() => _listener.Close();
}
