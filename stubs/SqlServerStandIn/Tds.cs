// Stand-in for SQL Server (not a database engine; it recognises this project's statements only):
// TDS 7.4 packet framing, the response tokens it sends and the RPC parameter values it reads.
using System.Text;

namespace SqlServerStandIn;

enum ColType { Text, Int, Bit, Binary }

/// <summary>A result column: NVARCHAR text, INTN of Size bytes, BITN or VARBINARY.</summary>
sealed record Col(string Name, ColType Type, int Size = 4);

sealed class ResultSet
{
    public List<Col> Cols = new();
    public List<object?[]> Rows = new();
}

/// <summary>Answered to the client as an ERROR token, like the server's own errors.</summary>
sealed class StandInError(int number, string message, byte severity = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
}

static class Packets
{
    /// <summary>Reads one message (packets up to the one with status EOM); null when the client closed.
    /// Status bit 0x08 of its first packet asks to reset the session (a pooled connection reused).</summary>
    public static async Task<(byte Type, bool Reset, byte[] Payload)?> ReadAsync(Stream s)
    {
        var message = new MemoryStream();
        var head = new byte[8];
        bool reset = false;
        while (true)
        {
            try { await s.ReadExactlyAsync(head); }
            catch (EndOfStreamException) { return null; }
            reset |= message.Length == 0 && (head[1] & 0x08) != 0;
            var body = new byte[((head[2] << 8) | head[3]) - 8];
            await s.ReadExactlyAsync(body);
            message.Write(body);
            if ((head[1] & 1) != 0) return (head[0], reset, message.ToArray());
        }
    }

    /// <summary>Sends a tabular-result message split into packets of the negotiated size.</summary>
    public static async Task WriteAsync(Stream s, byte[] payload, int packetSize)
    {
        int off = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, payload.Length - off);
            var p = new byte[n + 8];
            p[0] = 4;
            p[1] = (byte)(off + n >= payload.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8);
            p[3] = (byte)(n + 8);
            p[5] = 51; // SPID
            p[6] = id++;
            Buffer.BlockCopy(payload, off, p, 8, n);
            await s.WriteAsync(p);
            off += n;
        } while (off < payload.Length);
    }
}

sealed class TdsWriter
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, CI_AS
    readonly MemoryStream _m = new();
    int _lastDone = -1;

    public byte[] ToArray() => _m.ToArray();
    public void Raw(params byte[] b) => _m.Write(b);
    void B(int b) => _m.WriteByte((byte)b);
    void U16(int v) { B(v); B(v >> 8); }
    void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)((v >> 16) & 0xFFFF)); }
    void BStr(string s) { B(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    void UsStr(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token with a 2-byte length in front of its body.</summary>
    void Sized(byte token, Action body)
    {
        B(token);
        int at = (int)_m.Position;
        U16(0);
        body();
        int len = (int)_m.Position - at - 2;
        var buf = _m.GetBuffer();
        buf[at] = (byte)len;
        buf[at + 1] = (byte)(len >> 8);
    }

    public void EnvChange(int type, string newValue, string oldValue)
        => Sized(0xE3, () => { B(type); BStr(newValue); BStr(oldValue); });

    public void CollationChange() => Sized(0xE3, () => { B(7); B(5); Raw(Collation); B(0); });

    public void LoginAck() => Sized(0xAD, () =>
    {
        B(1);                       // interface: T-SQL
        Raw(0x74, 0x00, 0x00, 0x04); // TDS 7.4
        BStr("SQL Server stand-in");
        Raw(16, 0, 0x0F, 0xA0);     // version 16.0.4000
    });

    public void Error(int number, string message, byte severity) => Sized(0xAA, () =>
    {
        U32(number); B(1); B(severity);
        UsStr(message); BStr("standin"); BStr(""); U32(1);
    });

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 1 = MORE, 2 = ERROR, 0x20 = ATTN.</summary>
    public void Done(int status, long? count, byte token = 0xFD)
    {
        B(token);
        _lastDone = (int)_m.Position;
        U16(status | (count.HasValue ? 0x10 : 0));
        U16(count.HasValue ? 0xC1 : 0);
        U32(count ?? 0);
        U32((count ?? 0) >> 32);
    }

    /// <summary>The batch's last DONE loses its MORE flag.</summary>
    public void EndBatch()
    {
        if (_lastDone < 0) Done(0, null);
        else _m.GetBuffer()[_lastDone] &= 0xFE;
    }

    public void ReturnStatus() { B(0x79); U32(0); }

    public void Result(ResultSet rs, byte doneToken)
    {
        B(0x81);
        U16(rs.Cols.Count);
        foreach (var c in rs.Cols)
        {
            U32(0); U16(1); // user type; flags: nullable
            switch (c.Type)
            {
                case ColType.Text: B(0xE7); U16(8000); Raw(Collation); break;
                case ColType.Int: B(0x26); B(c.Size); break;
                case ColType.Bit: B(0x68); B(1); break;
                default: B(0xA5); U16(8000); break;
            }
            BStr(c.Name);
        }
        foreach (var row in rs.Rows)
        {
            B(0xD1);
            for (int i = 0; i < rs.Cols.Count; i++)
                Value(rs.Cols[i], row[i]);
        }
        Done(1, rs.Rows.Count, doneToken);
    }

    void Value(Col c, object? v)
    {
        if (c.Type is ColType.Int or ColType.Bit)
        {
            if (v == null) { B(0); return; }
            long n = v is bool b ? (b ? 1 : 0) : Convert.ToInt64(v);
            B(c.Size);
            for (int i = 0; i < c.Size; i++) B((int)(n >> (8 * i)));
            return;
        }
        if (v == null) { U16(0xFFFF); return; }
        var bytes = v as byte[] ?? Encoding.Unicode.GetBytes(v.ToString()!);
        U16(bytes.Length);
        Raw(bytes);
    }
}

/// <summary>Reads a request payload: little-endian integers, UCS-2 text and RPC parameter values.</summary>
sealed class TdsReader(byte[] b, int pos)
{
    public int Pos = pos;
    public bool More => Pos < b.Length;
    public int U8() => b[Pos++];
    public int U16() => U8() | (U8() << 8);
    public int I32() { int v = BitConverter.ToInt32(b, Pos); Pos += 4; return v; }
    public byte[] Take(int n) { var r = b[Pos..(Pos + n)]; Pos += n; return r; }
    public string Text(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    long Int(int n)
    {
        long v = 0;
        for (int i = 0; i < n; i++) v |= (long)U8() << (8 * i);
        return n is 1 or 8 ? v : v << (64 - 8 * n) >> (64 - 8 * n); // tinyint is unsigned
    }

    byte[]? Plp()
    {
        if (BitConverter.ToUInt64(b, Pos) == ulong.MaxValue) { Pos += 8; return null; }
        Pos += 8;
        var m = new MemoryStream();
        for (int n = I32(); n > 0; n = I32()) m.Write(Take(n));
        return m.ToArray();
    }

    /// <summary>One parameter value by its TYPE_INFO: string, long, bool, byte[] or null.</summary>
    public object? Value()
    {
        int t = U8();
        switch (t)
        {
            case 0x26: case 0x68: // INTN, BITN
            {
                U8();
                int n = U8();
                return n == 0 ? null : t == 0x68 ? Int(n) != 0 : Int(n);
            }
            case 0x30: return Int(1);
            case 0x34: return Int(2);
            case 0x38: return Int(4);
            case 0x7F: return Int(8);
            case 0x32: return U8() != 0;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
            {
                int max = U16();
                bool text = t is not (0xA5 or 0xAD);
                if (text) Take(5);
                var bytes = max == 0xFFFF ? Plp() : U16() is var n && n == 0xFFFF ? null : Take(n);
                return bytes == null || !text ? bytes : Decode(t, bytes);
            }
            case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE
            {
                I32();
                if (t != 0x22) Take(5);
                int n = I32();
                return n < 0 ? null : t == 0x22 ? Take(n) : Decode(t, Take(n));
            }
            default:
                throw new StandInError(8016, $"The SQL Server stand-in does not read parameters of TDS type 0x{t:X2}.");
        }
    }

    static string Decode(int t, byte[] bytes)
        => (t is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
}
