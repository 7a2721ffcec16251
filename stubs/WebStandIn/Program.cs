// Stand-in for the license server and the update server (local testing only).
// Start: dotnet run --project stubs/WebStandIn -- [port]   (default port 18080)
var port = args.Length > 0 ? int.Parse(args[0]) : 18080;
using var server = new WebStandIn.WebStandInServer();
server.Start(port);
Console.WriteLine($"Web stand-in on http://127.0.0.1:{server.Port}/");
Console.WriteLine($"  PRIDANIX_LICENSE_URL=http://127.0.0.1:{server.Port}/api/licenses/activate");
Console.WriteLine($"  LORNEVAN_UPDATE_URL=http://127.0.0.1:{server.Port}/api/updates/check");
Thread.Sleep(Timeout.Infinite);
