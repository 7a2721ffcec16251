using PridaNix.Models;
namespace PridaNix.Services;
// SKELETON — to be replaced
public static class ExportService
{
    public static Task ExportToCsvAsync(string path, List<LogEntry> entries, IProgress<string> progress) => throw new NotImplementedException();
    public static Task ExportTransactionsToCsvAsync(string path, List<TransactionInfo> transactions, IProgress<string> progress) => throw new NotImplementedException();
    public static Task ExportToSqlAsync(string path, RecoveryScript script, IProgress<string> progress) => throw new NotImplementedException();
    public static Task ExportToHtmlAsync(string path, List<LogEntry> entries, LogSummary summary, IProgress<string> progress) => throw new NotImplementedException();
    public static Task ExportToExcelXmlAsync(string path, List<LogEntry> entries, IProgress<string> progress) => throw new NotImplementedException();
}
