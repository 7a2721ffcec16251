// Stand-in for SQL Server (not a database engine; it recognises this project's statements only).
// Usage: SqlServerStandIn <data.json> [port]   (default port 14333)
using SqlServerStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SqlServerStandIn <data.json> [port]");
    return 2;
}

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };

using var server = new StandInServer(args[0]);
server.Start(args.Length > 1 ? int.Parse(args[1]) : 14333);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (Ctrl+C to stop)");
stop.Wait();
return 0;
