// Stand-in for SQL Server (not a database engine; it recognises this project's statements only):
// the JSON data file it answers from (logins, databases with tables, rows and fn_dblog records).
using System.Text.Json;

namespace SqlServerStandIn;

public sealed class StandInData
{
    public List<LoginData> Logins = new();
    public List<DatabaseData> Databases = new();

    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    public static T Load<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options)!;

    /// <summary>Column names are case-insensitive, as on the server.</summary>
    public static List<Dictionary<string, JsonElement>> NoCase(List<Dictionary<string, JsonElement>> records)
        => records.Select(r => new Dictionary<string, JsonElement>(r, StringComparer.OrdinalIgnoreCase)).ToList();

    public static StandInData Load(string path)
    {
        var data = Load<StandInData>(path);
        foreach (var db in data.Databases)
        {
            db.Log = NoCase(db.Log);
            foreach (var row in db.Tables.SelectMany(t => t.Rows))
                row.Values = new(row.Values, StringComparer.OrdinalIgnoreCase);
        }
        return data;
    }
}

public sealed class LoginData { public string Name = "", Password = "", Sid = ""; }

public sealed class DatabaseData
{
    public string Name = "";
    public List<TableData> Tables = new();
    public List<Dictionary<string, JsonElement>> Log = new();
}

public sealed class TableData
{
    public string Schema = "dbo", Name = "";
    public List<ColumnData> Columns = new();
    public List<RowData> Rows = new();
}

public sealed class ColumnData
{
    public string Name = "", Type = "";
    public int? MaxLength, Precision, Scale;
    public bool Nullable, PrimaryKey, Identity, Unique;
}

public sealed class RowData
{
    public string Physloc = "";
    public Dictionary<string, JsonElement> Values = new();
}

/// <summary>A log backup / log file as fn_dump_dblog and RESTORE HEADERONLY read it.</summary>
public sealed class LogFileData
{
    public string DatabaseName = "";
    public List<Dictionary<string, JsonElement>> Log = new();
}
