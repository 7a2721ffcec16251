/*
 * Builds each export in memory with a StringBuilder, writes it as UTF-8 in one call, and then
 * reports a one-line summary through the progress callback. The CSV, HTML and Excel XML exports of
 * log entries share EntryHeaders and EntryFields, so those two members set the column order in all
 * three formats. The HTML report adds summary and per-table and per-login count tables and caps
 * its entry table at MaxHtmlRows. The SQL export writes the recovery script's text unchanged.
 */
using System.Net;
using System.Security;
using System.Text;
using PridaNix.Models;

namespace PridaNix.Services;

/// <summary>Writes the main window's exports: CSV, transactions CSV, SQL, HTML report and Excel XML.</summary>
public static class ExportService
{
    /// <summary>
    /// Only the HTML report is capped, and its heading shows both counts, such as "5,000 of
    /// 12,345".
    /// </summary>
    private const int MaxHtmlRows = 5000;

    /// <summary>
    /// Must match the array EntryFields returns in order and length, since rows are written
    /// positionally under these headers.
    /// </summary>
    private static readonly string[] EntryHeaders =
    {
        "Time", "LSN", "Transaction ID", "Operation", "Schema", "Table", "Login", "Transaction Name",
        "Page", "Slot", "Log Record Length", "Description", "SQL"
    };

    /// <summary>
    /// A begin time of DateTime.MinValue is written as an empty cell instead of year 0001. The page
    /// cell is file:page, such as 1:312.
    /// </summary>
    private static string[] EntryFields(LogEntry e) => new[]
    {
        e.TransactionBeginTime == DateTime.MinValue ? "" : e.TransactionBeginTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
        e.CurrentLsn, e.TransactionId, e.OperationDisplay, e.SchemaName, e.TableName, e.LoginName,
        e.TransactionName, $"{e.FileId}:{e.PageId}", e.SlotId.ToString(), e.LogRecordLength.ToString(),
        e.Description, e.SqlText
    };

    public static async Task ExportToCsvAsync(string path, List<LogEntry> entries, IProgress<string> progress)
    {
        var sb = new StringBuilder();
        AppendCsvLine(sb, EntryHeaders);
        foreach (var e in entries)
            AppendCsvLine(sb, EntryFields(e));
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        progress.Report($"Exported {entries.Count:N0} log entries to {Path.GetFileName(path)}");
    }

    public static async Task ExportTransactionsToCsvAsync(string path, List<TransactionInfo> transactions, IProgress<string> progress)
    {
        var sb = new StringBuilder();
        AppendCsvLine(sb, new[]
        {
            "Transaction ID", "Name", "Login", "Begin", "End", "Status", "Duration",
            "Inserts", "Updates", "Deletes", "Tables", "Alert"
        });
        foreach (var t in transactions)
            AppendCsvLine(sb, new[]
            {
                t.TransactionId, t.TransactionName, t.LoginName, t.BeginTimeDisplay, t.EndTimeDisplay,
                t.StatusDisplay, t.DurationDisplay, t.InsertCount.ToString(), t.UpdateCount.ToString(),
                t.DeleteCount.ToString(), t.TablesDisplay, t.AlertReason
            });
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        progress.Report($"Exported {transactions.Count:N0} transactions to {Path.GetFileName(path)}");
    }

    public static async Task ExportToSqlAsync(string path, RecoveryScript script, IProgress<string> progress)
    {
        await File.WriteAllTextAsync(path, script.SqlScript, Encoding.UTF8);
        progress.Report($"Exported recovery script to {Path.GetFileName(path)}");
    }

    public static async Task ExportToHtmlAsync(string path, List<LogEntry> entries, LogSummary summary, IProgress<string> progress)
    {
        // H turns null into empty text and HTML-encodes every label and value placed in the page.
        static string H(object? v) => WebUtility.HtmlEncode(v?.ToString() ?? "");
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Transaction log report</title>");
        sb.AppendLine("<style>body{font-family:Segoe UI,sans-serif;font-size:13px}table{border-collapse:collapse;margin-bottom:16px}"
            + "th,td{border:1px solid #ccc;padding:3px 6px;text-align:left}th{background:#eee}</style></head><body>");
        sb.AppendLine("<h1>Transaction log report</h1>");
        sb.AppendLine("<h2>Summary</h2><table>");
        // From and To format to null when the summary has no times, and H renders them as empty
        // cells.
        foreach (var (label, value) in new (string, object?)[]
        {
            ("Log entries", summary.TotalLogEntries), ("Transactions", summary.TotalTransactions),
            ("Inserts", summary.InsertOperations), ("Updates", summary.UpdateOperations),
            ("Deletes", summary.DeleteOperations), ("DDL", summary.DdlOperations),
            ("Committed", summary.CommittedTransactions), ("Rolled back", summary.RolledBackTransactions),
            ("Active", summary.ActiveTransactions),
            ("From", summary.FirstEntryTime?.ToString("yyyy-MM-dd HH:mm:ss")),
            ("To", summary.LastEntryTime?.ToString("yyyy-MM-dd HH:mm:ss"))
        })
            sb.AppendLine($"<tr><th>{H(label)}</th><td>{H(value)}</td></tr>");
        sb.AppendLine("</table>");

        foreach (var (title, counts) in new[] { ("Operations by table", summary.OperationsByTable), ("Operations by login", summary.OperationsByLogin) })
        {
            sb.AppendLine($"<h2>{H(title)}</h2><table>");
            // Rows are sorted by count, highest first.
            foreach (var kv in counts.OrderByDescending(kv => kv.Value))
                sb.AppendLine($"<tr><td>{H(kv.Key)}</td><td>{kv.Value:N0}</td></tr>");
            sb.AppendLine("</table>");
        }

        // For example, 12,000 entries write the first 5,000 under the heading "5,000 of 12,000",
        // and the progress message also reports 5,000.
        var shown = entries.Take(MaxHtmlRows).ToList();
        sb.AppendLine($"<h2>Log entries ({shown.Count:N0} of {entries.Count:N0})</h2><table>");
        sb.AppendLine("<tr>" + string.Concat(EntryHeaders.Select(h => $"<th>{H(h)}</th>")) + "</tr>");
        foreach (var e in shown)
            sb.AppendLine("<tr>" + string.Concat(EntryFields(e).Select(f => $"<td>{H(f)}</td>")) + "</tr>");
        sb.AppendLine("</table></body></html>");

        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        progress.Report($"Exported {shown.Count:N0} log entries to {Path.GetFileName(path)}");
    }

    public static async Task ExportToExcelXmlAsync(string path, List<LogEntry> entries, IProgress<string> progress)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        // The document is SpreadsheetML, with the mso-application instruction marking it as an
        // Excel workbook and every cell typed as String.
        sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.AppendLine("<Worksheet ss:Name=\"Log Entries\"><Table>");
        AppendXmlRow(sb, EntryHeaders);
        foreach (var e in entries)
            AppendXmlRow(sb, EntryFields(e));
        sb.AppendLine("</Table></Worksheet></Workbook>");
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        progress.Report($"Exported {entries.Count:N0} log entries to {Path.GetFileName(path)}");
    }

    private static void AppendCsvLine(StringBuilder sb, IEnumerable<string> fields)
    {
        // A field is quoted only when it contains a comma, double quote, CR or LF, and inner
        // quotes are doubled, so a"b becomes "a""b".
        sb.AppendLine(string.Join(",", fields.Select(f =>
            f.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f)));
    }

    private static void AppendXmlRow(StringBuilder sb, IEnumerable<string> cells)
    {
        sb.Append("<Row>");
        foreach (var c in cells)
            sb.Append($"<Cell><Data ss:Type=\"String\">{SecurityElement.Escape(c)}</Data></Cell>");
        sb.AppendLine("</Row>");
    }
}
