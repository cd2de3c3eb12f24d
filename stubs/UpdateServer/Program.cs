// Starts the update-server stand-in (see StubUpdateServer.cs) until the process is ended:
//   dotnet run --project stubs/UpdateServer -- <port> <latestVersionCode> <latestVersionName> <zip>
using Pririvel.Stubs.UpdateServer;

using var server = new StubUpdateServer(int.Parse(args[0]), int.Parse(args[1]), args[2], args[3]);
Console.WriteLine($"Update server stand-in: http://127.0.0.1:{args[0]}");
Thread.Sleep(Timeout.Infinite);
