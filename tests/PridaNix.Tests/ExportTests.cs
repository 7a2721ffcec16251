/*
 * Builds a small synthetic transaction log, exports it through each ExportService format, and
 * reads every file back to check that tricky text survives and that row counts are right. Entries
 * produces one transaction: a begin row, any number of insert rows and a commit row, with metadata
 * filled in by TransactionLogService. ParseCsv is a small quote-aware reader, so CSV fields can be
 * compared value by value. xUnit creates a new instance for each test, so each test gets its own
 * temporary folder, and Dispose deletes it.
 */
using System.Text;
using System.Xml.Linq;
using PridaNix.Models;
using PridaNix.Services;
using Xunit;

namespace PridaNix.Tests;

public class ExportTests : IDisposable
{
    /// <summary>
    /// Progress&lt;T&gt; can run its handler later on a captured context, but this class sets Last
    /// inside Report itself, so the final message can be checked right after the export is awaited.
    /// </summary>
    private sealed class SyncProgress : IProgress<string>
    {
        public string Last = "";
        public void Report(string value) => Last = value;
    }

    /// <summary>
    /// One value holds a comma, double quotes, angle brackets and a newline, so it tests CSV
    /// quoting, HTML encoding and XML escaping all at once.
    /// </summary>
    private const string Tricky = "a, \"b\" <c>\nd";
    private readonly string _dir = Directory.CreateTempSubdirectory("pridanix-export").FullName;
    private readonly SyncProgress _progress = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns inserts + 2 rows that share one transaction id, for example 4 rows for Entries(2).
    /// Only the first insert carries Tricky, and the LSN's middle part is i written as 8 hex
    /// digits.
    /// </summary>
    private static List<LogEntry> Entries(int inserts)
    {
        var list = new List<LogEntry>
        {
            new() { TransactionId = "0000:00000001", Operation = "LOP_BEGIN_XACT", TransactionName = "INSERT",
                    LoginName = "alice", TransactionBeginTime = new DateTime(2026, 12, 1, 10, 0, 0) },
        };
        for (int i = 0; i < inserts; i++)
            list.Add(new() { TransactionId = "0000:00000001", Operation = "LOP_INSERT_ROWS", Context = "LCX_CLUSTERED",
                             SchemaName = "dbo", TableName = "Orders", CurrentLsn = $"00000025:{i:x8}:0001",
                             Description = i == 0 ? Tricky : "row", SqlText = "Insert into [dbo].[Orders]" });
        list.Add(new() { TransactionId = "0000:00000001", Operation = "LOP_COMMIT_XACT" });
        // The insert rows are created without a transaction name or login, yet the CSV check below
        // expects INSERT and the login on them; this call is what supplies those values.
        TransactionLogService.EnrichTransactionMetadata(list);
        return list;
    }

    /// <summary>
    /// Inside quotes, a doubled quote becomes one quote and a single quote ends quoting, so commas
    /// and newlines inside a quoted field stay in the value. Outside quotes, a comma ends a field,
    /// '\n' ends a row, and '\r' is dropped, so both LF and CRLF files parse.
    /// </summary>
    private static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>> { new() };
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { rows[^1].Add(field.ToString()); field.Clear(); }
            else if (c == '\n') { rows[^1].Add(field.ToString()); field.Clear(); rows.Add(new()); }
            else if (c != '\r') field.Append(c);
        }
        // The newline after the last record opens an empty row, which is dropped here.
        rows.RemoveAt(rows.Count - 1);
        return rows;
    }

    [Fact]
    public async Task Csv_RoundTripsEveryField()
    {
        var entries = Entries(2);
        var path = Path.Combine(_dir, "log.csv");
        await ExportService.ExportToCsvAsync(path, entries, _progress);

        var rows = ParseCsv(File.ReadAllText(path));
        // One header row plus the 4 entries from Entries(2).
        Assert.Equal(5, rows.Count);
        Assert.Equal("Time", rows[0][0]);
        // Row 2 is the first insert (row 0 is the header and row 1 is the begin row), and column
        // 11 holds its description.
        Assert.Equal(Tricky, rows[2][11]);
        Assert.Equal(new[] { "INSERT", "dbo", "Orders", "alice" }, rows[2].Skip(3).Take(4));
        Assert.Equal("Exported 4 log entries to log.csv", _progress.Last);

        var txnPath = Path.Combine(_dir, "txn.csv");
        // All rows share one transaction id, so the transaction export has one data row, at index
        // 1.
        await ExportService.ExportTransactionsToCsvAsync(txnPath, TransactionLogService.BuildTransactions(entries), _progress);
        var txn = ParseCsv(File.ReadAllText(txnPath));
        Assert.Equal(new[] { "0000:00000001", "INSERT", "alice" }, txn[1].Take(3));
        Assert.Equal(new[] { "Committed", "2" }, new[] { txn[1][5], txn[1][7] });
    }

    [Fact]
    public async Task Html_IsEncodedAndCappedAt5000Rows_Excel_ParsesWithOneRowPerEntry_SqlWritesScript()
    {
        // 5001 inserts plus the begin and commit rows make 5003 entries, which is more than the
        // 5000 rows the HTML report may show.
        var entries = Entries(5001);
        var summary = TransactionLogService.BuildSummary(entries, TransactionLogService.BuildTransactions(entries));

        var html = Path.Combine(_dir, "r.html");
        await ExportService.ExportToHtmlAsync(html, entries, summary, _progress);
        var text = File.ReadAllText(html);
        Assert.Contains("a, &quot;b&quot; &lt;c&gt;", text);
        Assert.DoesNotContain("<c>", text);
        // Splitting on "<tr><td>" gives one piece more than the number of matches, hence the - 1.
        // Taking away the rows of the per-table and per-login summary tables leaves the entry
        // rows, which must number exactly 5000.
        Assert.Equal(5000, text.Split("<tr><td>").Length - 1 - summary.OperationsByTable.Count - summary.OperationsByLogin.Count);

        var xls = Path.Combine(_dir, "r.xls");
        // Three entries (the begin row and two inserts) plus a header give the 4 rows checked
        // below, and row 2 is the insert that holds Tricky.
        await ExportService.ExportToExcelXmlAsync(xls, entries.Take(3).ToList(), _progress);
        XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
        var rows = XDocument.Load(xls).Descendants(ss + "Row").ToList();
        Assert.Equal(4, rows.Count);
        Assert.Equal(Tricky, rows[2].Elements(ss + "Cell").ElementAt(11).Value);

        var sql = Path.Combine(_dir, "r.sql");
        // The file must equal the script exactly, with nothing added before or after it.
        await ExportService.ExportToSqlAsync(sql, new RecoveryScript { SqlScript = "DELETE FROM [dbo].[Orders];" }, _progress);
        Assert.Equal("DELETE FROM [dbo].[Orders];", File.ReadAllText(sql));
    }
}
