using PridaNix.Models;
namespace PridaNix.Services;
// SKELETON — to be replaced
public class DataChangeService
{
    private readonly string _connectionString;
    public DataChangeService(string connectionString) => _connectionString = connectionString;
    public Task<LogEntryDetail> GetEntryDetailAsync(string databaseName, string lsn, string sourceFilePath, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<(RowChange change, List<ColumnChange> diffs)> DecodeEntryAsync(string databaseName, LogEntry entry, LogEntryDetail detail, List<LogEntry> allEntries, CancellationToken ct = default) => throw new NotImplementedException();
    public static List<TableColumnInfo> ResolveKeyColumns(List<TableColumnInfo> columns) => throw new NotImplementedException();
}
