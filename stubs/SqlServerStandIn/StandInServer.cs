// Stand-in for SQL Server (not a database engine; it recognises this project's statements only):
// listens on 127.0.0.1 and speaks enough TDS 7.4 (PRELOGIN, LOGIN7, SQLBatch, RPC sp_executesql)
// for Microsoft.Data.SqlClient to log in and run the project's statements against a JSON data file.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
    readonly string _dataFilePath;
    readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    TcpListener? _listener;
    StandInData _data = new();
    DateTime _dataWritten;
    readonly Lock _dataLock = new();

    public StandInServer(string dataFilePath) => _dataFilePath = dataFilePath;

    /// <summary>The bound port (a free one when started with port 0).</summary>
    public int Port { get; private set; }

    public void Start(int port = 0)
    {
        Data();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync(_listener);
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        foreach (var c in _clients.Keys) c.Dispose();
        _clients.Clear();
    }

    public void Dispose() => Stop();

    /// <summary>The data file's content, read again whenever the file has been written since (the log grows as on a server).</summary>
    StandInData Data()
    {
        lock (_dataLock)
        {
            var written = File.GetLastWriteTimeUtc(_dataFilePath);
            if (written != _dataWritten) { _data = StandInData.Load(_dataFilePath); _dataWritten = written; }
            return _data;
        }
    }

    async Task AcceptAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _clients[client] = 0;
                _ = Task.Run(() => ServeAsync(client));
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        var statements = new Statements(Data);
        int packetSize = 4096;
        try
        {
            var s = client.GetStream();
            while (await Packets.ReadAsync(s) is var (type, reset, payload))
            {
                if (reset) statements.Database = statements.LoginDatabase;
                bool close = false;
                byte[] reply;
                switch (type)
                {
                    case 0x12: reply = PreLogin(); break;
                    case 0x10: reply = Login(payload, statements, ref packetSize, out close); break;
                    case 0x01:
                    {
                        int h = BitConverter.ToInt32(payload, 0); // ALL_HEADERS length
                        reply = statements.Execute(Encoding.Unicode.GetString(payload, h, payload.Length - h), new(), rpc: false);
                        break;
                    }
                    case 0x03: reply = Rpc(payload, statements); break;
                    case 0x06: { var w = new TdsWriter(); w.Done(0x20, null); reply = w.ToArray(); break; } // attention
                    default: return;
                }
                await Packets.WriteAsync(s, reply, packetSize);
                if (close) return;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    /// <summary>VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS off.</summary>
    static byte[] PreLogin()
    {
        var w = new TdsWriter();
        (byte token, int offset, int length)[] options = { (0, 26, 6), (1, 32, 1), (2, 33, 1), (3, 34, 4), (4, 38, 1) };
        foreach (var (token, offset, length) in options)
            w.Raw(token, (byte)(offset >> 8), (byte)offset, (byte)(length >> 8), (byte)length);
        w.Raw(0xFF);
        w.Raw(16, 0, 0x0F, 0xA0, 0, 0); // version
        // Always answers that encryption is not supported, unlike SQL Server, which can negotiate
        // TLS; a client that requires encryption cannot connect here.
        w.Raw(0x02, 0x00, 0, 0, 0, 0, 0x00); // ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS
        return w.ToArray();
    }

    byte[] Login(byte[] p, Statements statements, ref int packetSize, out bool close)
    {
        string Str(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
        var user = Str(40);
        var pw = p.AsSpan(BitConverter.ToUInt16(p, 44), BitConverter.ToUInt16(p, 46) * 2).ToArray();
        for (int i = 0; i < pw.Length; i++) { int x = pw[i] ^ 0xA5; pw[i] = (byte)((x << 4) | (x >> 4)); }
        var password = Encoding.Unicode.GetString(pw);
        var database = Str(68);

        var w = new TdsWriter();
        close = true;
        // Only the data file's logins are checked, names case-insensitively and passwords exactly;
        // a Windows-authentication login, which SQL Server accepts, sends no such name and
        // password and fails here with 18456.
        if (!Data().Logins.Any(l => l.Name.Equals(user, StringComparison.OrdinalIgnoreCase) && l.Password == password))
            w.Error(18456, $"Login failed for user '{user}'.", 14);
        else if (database.Length > 0 && statements.FindDatabase(database) == null)
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
        else
        {
            close = false;
            statements.Database = statements.LoginDatabase = statements.FindDatabase(database)?.Name ?? "master";
            int requested = BitConverter.ToInt32(p, 8);
            if (requested >= 512) packetSize = Math.Min(requested, 32767);
            w.EnvChange(1, statements.Database, "master");
            w.CollationChange();
            w.LoginAck();
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0, null);
            return w.ToArray();
        }
        w.Done(2, null);
        return w.ToArray();
    }

    /// <summary>RPC sp_executesql: statement, parameter declarations, then the named values.</summary>
    static byte[] Rpc(byte[] p, Statements statements)
    {
        var r = new TdsReader(p, BitConverter.ToInt32(p, 0));
        int nameLen = r.U16();
        var proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Text(nameLen);
        r.U16(); // option flags
        var values = new List<(string Name, object? Value)>();
        try
        {
            while (r.More)
            {
                var name = r.Text(r.U8());
                r.U8(); // status flags
                values.Add((name.TrimStart('@'), r.Value()));
            }
            if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
                throw new StandInError(2812, $"Could not find stored procedure '{proc}'.");
        }
        catch (StandInError e)
        {
            var w = new TdsWriter();
            w.Error(e.Number, e.Message, e.Severity);
            w.Done(2, null, 0xFE);
            return w.ToArray();
        }
        var prms = values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
        return statements.Execute(values[0].Value as string ?? "", prms, rpc: true);
    }
}
