// Stand-in for SQL Server (not a database engine): it does not parse SQL. It recognises this
// project's own statements by their keywords and answers them from the JSON data file, applying
// the parameters they pass. Anything else gets an error.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Record = System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>;

namespace SqlServerStandIn;

sealed class Statements(Func<StandInData> data)
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    const string Name = @"(\[(?:[^\]]|\]\])*\]|\w+)";
    static readonly string[] DmlOps = { "LOP_INSERT_ROWS", "LOP_DELETE_ROWS", "LOP_MODIFY_ROW", "LOP_MODIFY_COLUMNS" };
    static readonly string[] DmlContexts = { "LCX_HEAP", "LCX_CLUSTERED", "LCX_MARK_AS_GHOST" };

    /// <summary>The session's current database.</summary>
    public string Database { get; set; } = "master";

    /// <summary>The database the login opened, which a session reset returns to.</summary>
    public string LoginDatabase { get; set; } = "master";

    public DatabaseData? FindDatabase(string name)
        => data().Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    DatabaseData? Current => FindDatabase(Database);

    /// <summary>Answers a batch or sp_executesql call: an optional leading `USE [db];`, then one statement.</summary>
    public byte[] Execute(string sql, Dictionary<string, object?> prms, bool rpc)
    {
        var w = new TdsWriter();
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            var use = Regex.Match(sql, @"^\s*USE\s+" + Name + @"\s*;?", I);
            if (use.Success)
            {
                var name = Unbracket(use.Groups[1].Value);
                var db = FindDatabase(name) ?? throw new StandInError(911,
                    $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
                w.EnvChange(1, db.Name, Database);
                Database = db.Name;
                w.Done(1, null, done);
                sql = sql[use.Length..];
            }
            if (sql.Trim().Length > 0)
            {
                var rs = Answer(sql, prms);
                if (rs == null) w.Done(1, null, done);
                else w.Result(rs, done);
            }
            if (rpc) { w.ReturnStatus(); w.Done(0, null, 0xFE); }
            else w.EndBatch();
        }
        catch (Exception e) // anything unforeseen reaches the client as an error, not a dropped connection
        {
            var error = e as StandInError ?? new StandInError(50000, "SQL Server stand-in: " + e.Message);
            w.Error(error.Number, error.Message, error.Severity);
            w.Done(2, null, rpc ? (byte)0xFE : (byte)0xFD);
        }
        return w.ToArray();
    }

    ResultSet? Answer(string sql, Dictionary<string, object?> prms)
    {
        // No trace flag is set; the statement just gets a DONE, unlike SQL Server.
        if (Has(sql, @"\bDBCC\s+TRACE(ON|OFF)\b")) return null;
        if (Has(sql, @"\bRESTORE\s+HEADERONLY\b"))
            return List(new Col("DatabaseName", ColType.Text), new[] { LoadFile(Literal(sql, 0, 0)).DatabaseName });
        var dump = Regex.Match(sql, @"\bfn_dump_dblog\s*\(", I);
        if (dump.Success) return Log(sql, prms, LoadFile(Literal(sql, dump.Index, 1)).Log);
        if (Has(sql, @"\bfn_dblog\s*\(")) return Log(sql, prms, Current?.Log ?? new());
        if (Has(sql, "%%physloc%%")) return Physloc(sql, prms);
        if (Has(sql, @"INFORMATION_SCHEMA\.COLUMNS")) return Columns(prms);
        if (Has(sql, @"\bsys\.databases\b"))
            return List(new Col("name", ColType.Text), data().Databases.Select(d => d.Name).Order(StringComparer.OrdinalIgnoreCase));
        if (Has(sql, @"\bsys\.server_principals\b"))
            return List(new Col("name", ColType.Text), data().Logins.Select(l => l.Name).Order(StringComparer.OrdinalIgnoreCase));
        if (Has(sql, @"\bsys\.tables\b"))
            return List(new Col("", ColType.Text), (Current?.Tables ?? new())
                .OrderBy(t => t.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => t.Schema + "." + t.Name));
        // SQL Server would run such a statement or report a specific error; here every
        // unrecognised one gets 50000.
        throw new StandInError(50000, "The SQL Server stand-in does not recognise this statement.");
    }

    /// <summary>fn_dblog / fn_dump_dblog: the records with the columns the SELECT list names.</summary>
    ResultSet Log(string sql, Dictionary<string, object?> prms, List<Record> records)
    {
        var select = Regex.Match(sql, @"\bSELECT\s+(DISTINCT\s+)?", I);
        int from = Regex.Match(sql, @"\bFROM\s+(sys\.)?fn_", I).Index;
        var items = SplitTopLevel(sql[(select.Index + select.Length)..from]).Select(Item).ToList();

        IEnumerable<Record> rows = records;
        foreach (Match m in Regex.Matches(sql, @"\[Current LSN\]\s*(>|=)\s*@(\w+)", I))
        {
            var lsn = Param(prms, m.Groups[2].Value)?.ToString() ?? "";
            bool after = m.Groups[1].Value == ">";
            rows = rows.Where(r =>
            {
                int c = string.Compare(Str(r, "Current LSN"), lsn, StringComparison.OrdinalIgnoreCase);
                return after ? c > 0 : c == 0;
            });
        }
        var min = Regex.Match(sql, @"\[Log Record Length\]\s*>=\s*@(\w+)", I);
        if (min.Success)
        {
            long length = Convert.ToInt64(Param(prms, min.Groups[1].Value));
            rows = rows.Where(r => Convert.ToInt64(Value(r, "Log Record Length", ColType.Int) ?? 0L) >= length);
        }
        // Only this exact text is recognised as the system-table filter; WHERE conditions other
        // than the LSN, length and this one are not applied.
        if (sql.Contains("NOT LIKE 'sys.%'", StringComparison.OrdinalIgnoreCase))
            rows = rows.Where(r => Str(r, "AllocUnitName")?.StartsWith("sys.", StringComparison.OrdinalIgnoreCase) != true);

        bool distinct = select.Groups[1].Success; // GetAffectedTablesAsync: row DML records only
        // A DISTINCT query always gets this fixed DML filter and is sorted by its first column,
        // whatever its WHERE and ORDER BY say; SQL Server would apply the statement's own clauses.
        if (distinct)
            rows = rows.Where(r => Str(r, "AllocUnitName") != null
                && DmlOps.Contains(Str(r, "Operation")) && DmlContexts.Contains(Str(r, "Context")));

        var rs = new ResultSet { Cols = items.Select(i => i.Col).ToList() };
        rs.Rows = rows.Select(r => items.Select(i => i.Get(r)).ToArray()).ToList();
        if (distinct)
            rs.Rows = rs.Rows.DistinctBy(r => string.Join("\u0001", r)).OrderBy(r => r[0] as string, StringComparer.OrdinalIgnoreCase).ToList();
        return rs;
    }

    /// <summary>A SELECT item: named by its alias, else by its last [bracketed] name.</summary>
    (Col Col, Func<Record, object?> Get) Item(string expr)
    {
        var alias = Regex.Match(expr, @"\bAS\s+(?:\[([^\]]+)\]|(\w+))\s*$", I);
        var name = alias.Success ? alias.Groups[1].Success ? alias.Groups[1].Value : alias.Groups[2].Value
            : Regex.Matches(expr, @"\[([^\]]+)\]").LastOrDefault()?.Groups[1].Value ?? expr.Trim();
        if (Has(expr, @"\bSUSER_SNAME\s*\("))
            return (new Col(name, ColType.Text), r => LoginName(Str(r, "Transaction SID")));
        if (Has(expr, @"\bPARSENAME\s*\(")) // schema.table of a schema.table.index name, else the whole name
            return (new Col(name, ColType.Text), r => Str(r, "AllocUnitName") is { } a && a.Split('.') is { Length: 3 or 4 } p ? $"{p[^3]}.{p[^2]}" : Str(r, "AllocUnitName"));
        var col = name switch
        {
            "Transaction SID" => new Col(name, ColType.Binary),
            _ when name.StartsWith("RowLog Contents", StringComparison.OrdinalIgnoreCase) => new Col(name, ColType.Binary),
            "Slot ID" or "Offset in Row" or "Modify Size" or "Num Elements" or "Log Record Length" => new Col(name, ColType.Int),
            "AllocUnitId" => new Col(name, ColType.Int, 8),
            _ => new Col(name, ColType.Text),
        };
        return (col, r => Value(r, name, col.Type));
    }

    string? LoginName(string? sid)
        => sid == null ? null : data().Logins.FirstOrDefault(l => Hex(l.Sid) == Hex(sid))?.Name;

    /// <summary>`SELECT * FROM [schema].[table] WHERE %%physloc%% = @p`: page (4), file (2), slot (2), little-endian.</summary>
    ResultSet Physloc(string sql, Dictionary<string, object?> prms)
    {
        var m = Regex.Match(sql, @"FROM\s+(?:" + Name + @"\s*\.\s*)?" + Name + @"\s+WHERE\s+%%physloc%%\s*=\s*@(\w+)", I);
        if (!m.Success) throw new StandInError(50000, "The SQL Server stand-in does not recognise this statement.");
        string schema = m.Groups[1].Success ? Unbracket(m.Groups[1].Value) : "dbo", name = Unbracket(m.Groups[2].Value);
        var table = FindTable(schema, name) ?? throw new StandInError(208, $"Invalid object name '{schema}.{name}'.");
        var b = Param(prms, m.Groups[3].Value) as byte[] ?? Array.Empty<byte>();
        var loc = b.Length < 8 ? "" : $"{BitConverter.ToUInt16(b, 4)}:{BitConverter.ToUInt32(b, 0)}:{BitConverter.ToUInt16(b, 6)}";

        var rs = new ResultSet { Cols = table.Columns.Select(TableCol).ToList() };
        foreach (var row in table.Rows.Where(r => string.Join(":", r.Physloc.Split(':').Select(n => long.Parse(n.Trim()))) == loc))
            rs.Rows.Add(rs.Cols.Select(c => Value(row.Values, c.Name, c.Type)).ToArray());
        return rs;
    }

    static Col TableCol(ColumnData c) => c.Type.ToLowerInvariant() switch
    {
        "tinyint" => new(c.Name, ColType.Int, 1),
        "smallint" => new(c.Name, ColType.Int, 2),
        "int" => new(c.Name, ColType.Int, 4),
        "bigint" => new(c.Name, ColType.Int, 8),
        "bit" => new(c.Name, ColType.Bit, 1),
        "binary" or "varbinary" or "image" or "timestamp" or "rowversion" => new(c.Name, ColType.Binary),
        _ => new(c.Name, ColType.Text),
    };

    /// <summary>GetTableColumnsAsync's INFORMATION_SCHEMA.COLUMNS query for @schema / @table.</summary>
    ResultSet Columns(Dictionary<string, object?> prms)
    {
        var table = FindTable(Param(prms, "schema") as string ?? "", Param(prms, "table") as string ?? "");
        var rs = new ResultSet();
        foreach (var (name, type) in new[] { ("COLUMN_NAME", ColType.Text), ("DATA_TYPE", ColType.Text), ("ORDINAL_POSITION", ColType.Int),
            ("IS_NULLABLE", ColType.Text), ("CHARACTER_MAXIMUM_LENGTH", ColType.Int), ("NUMERIC_PRECISION", ColType.Int),
            ("NUMERIC_SCALE", ColType.Int), ("IsPrimaryKey", ColType.Int), ("IsIdentity", ColType.Int), ("IsUniqueKey", ColType.Int) })
            rs.Cols.Add(new Col(name, type));
        int ordinal = 0;
        foreach (var c in table?.Columns ?? new())
        {
            var type = c.Type.ToLowerInvariant();
            bool sized = type is "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary" or "text" or "ntext" or "image" or "xml";
            int?[] num = type switch
            {
                "tinyint" => [3, 0], "smallint" => [5, 0], "int" => [10, 0], "bigint" => [19, 0],
                "decimal" or "numeric" => [c.Precision ?? 18, c.Scale ?? 0],
                "money" => [19, 4], "smallmoney" => [10, 4], "float" => [53, null], "real" => [24, null],
                _ => [null, null],
            };
            rs.Rows.Add(new object?[] { c.Name, type, ++ordinal, c.Nullable ? "YES" : "NO", sized ? c.MaxLength : null,
                num[0], num[1], c.PrimaryKey ? 1 : 0, c.Identity ? 1 : 0, c.PrimaryKey || c.Unique ? 1 : 0 });
        }
        return rs;
    }

    TableData? FindTable(string schema, string name) => Current?.Tables.FirstOrDefault(t =>
        t.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase) && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    static LogFileData LoadFile(string path)
    {
        if (!File.Exists(path))
            throw new StandInError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
        var file = StandInData.Load<LogFileData>(path);
        file.Log = StandInData.NoCase(file.Log);
        return file;
    }

    static ResultSet List(Col col, IEnumerable<string> values)
        => new() { Cols = { col }, Rows = values.Select(v => new object?[] { v }).ToList() };

    static object? Param(Dictionary<string, object?> prms, string name)
        => prms.TryGetValue(name, out var v) ? v : throw new StandInError(137, $"Must declare the scalar variable \"@{name}\".");

    static string? Str(Record r, string key) => Value(r, key, ColType.Text) as string;

    /// <summary>A JSON value as the column type: string, long, bool, byte[] (from "0x..."), or null.</summary>
    static object? Value(Record r, string key, ColType type)
    {
        if (!r.TryGetValue(key, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        var s = v.ValueKind switch
        {
            JsonValueKind.String => v.GetString()!,
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => v.GetRawText(),
        };
        return type switch
        {
            ColType.Int => long.Parse(s, CultureInfo.InvariantCulture),
            ColType.Bit => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
            ColType.Binary => Convert.FromHexString(Hex(s)),
            _ => s,
        };
    }

    static string Hex(string s) => (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s).ToUpperInvariant();

    static bool Has(string sql, string pattern) => Regex.IsMatch(sql, pattern, I);

    static string Unbracket(string name) => name.StartsWith('[') ? name[1..^1].Replace("]]", "]") : name;

    /// <summary>The n-th N'...' literal from position start.</summary>
    static string Literal(string sql, int start, int n)
    {
        var all = Regex.Matches(sql[start..], @"N'((?:[^']|'')*)'", I);
        return all.Count > n ? all[n].Groups[1].Value.Replace("''", "'") : "";
    }

    /// <summary>Splits a SELECT list at commas outside parentheses, quotes and brackets.</summary>
    static List<string> SplitTopLevel(string list)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (int i = 0; i < list.Length; i++)
        {
            char ch = list[i];
            if (quote != '\0') { if (ch == quote) quote = '\0'; }
            else if (ch == '\'') quote = '\'';
            else if (ch == '[') quote = ']';
            else if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == ',' && depth == 0) { parts.Add(list[start..i]); start = i + 1; }
        }
        parts.Add(list[start..]);
        return parts;
    }
}
