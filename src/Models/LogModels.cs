/*
 * Plain data types that describe where log data comes from, how fn_dblog results are narrowed, and
 * the shapes used for timeline points, summary counts, column metadata, per-record binary detail
 * and parsed column values. Most members are settable properties with no behaviour. The real logic
 * is in LogEntryDetail, which turns up to five optional byte arrays into flat hex strings and a
 * 16-bytes-per-row offset/hex/ASCII dump. LogFilter and ColumnValue add small derived properties
 * that read only their own fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace PridaNix.Models
{
    /// <summary>Source configuration for online database or backup file.</summary>
    public class LogSourceConfig
    {
        public LogSourceType SourceType { get; set; }
        public string ConnectionString { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string BackupPath { get; set; } = "";
        /// <summary>
        /// The label depends on the source type: online shows the database name with an "(Online)"
        /// suffix, and log and backup sources show only the file name of their own path, so a
        /// BackupPath of D:\bak\sales.bak gives "sales.bak". Any other enum value gives "Unknown".
        /// </summary>
        public string DisplayName => SourceType switch
        {
            LogSourceType.OnlineDatabase => $"{DatabaseName} (Online)",
            LogSourceType.LogFile => Path.GetFileName(FilePath),
            LogSourceType.BackupFile => Path.GetFileName(BackupPath),
            _ => "Unknown",
        };
    }

    /// <summary>Filter parameters for fn_dblog queries.</summary>
    public class LogFilter
    {
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string? TableFilter { get; set; }
        public string? SchemaFilter { get; set; }
        public string? LoginFilter { get; set; }
        public string? TransactionIdFilter { get; set; }
        public string? LsnFilter { get; set; }
        public string? SearchText { get; set; }
        public List<string> OperationFilter { get; set; } = new();
        /// <summary>
        /// Both switches default to true. HasFilters does not read them, so changing them alone
        /// never makes HasFilters true.
        /// </summary>
        public bool ExcludeSystemTransactions { get; set; } = true;
        public bool IncludeInactiveLog { get; set; } = true;
        /// <summary>
        /// This counts as a filter only when it is greater than zero.
        /// </summary>
        public long MinLogRecordLength { get; set; }

        /// <summary>
        /// This is true as soon as any narrowing criterion is set. Null and empty strings count as
        /// unset, and an empty OperationFilter list counts as unset, so a freshly created filter
        /// returns false.
        /// </summary>
        public bool HasFilters =>
            StartTime.HasValue || EndTime.HasValue ||
            !string.IsNullOrEmpty(TableFilter) ||
            !string.IsNullOrEmpty(SchemaFilter) ||
            !string.IsNullOrEmpty(LoginFilter) ||
            !string.IsNullOrEmpty(TransactionIdFilter) ||
            !string.IsNullOrEmpty(LsnFilter) ||
            OperationFilter.Count > 0 ||
            !string.IsNullOrEmpty(SearchText) ||
            MinLogRecordLength > 0;
    }

    /// <summary>A single point on the timeline visualization.</summary>
    public class TimelineEntry
    {
        public DateTime Timestamp { get; set; }
        public string TransactionId { get; set; } = "";
        public string Operation { get; set; } = "";
        public string TableName { get; set; } = "";
        public string LoginName { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsAlert { get; set; }
        public string AlertReason { get; set; } = "";
    }

    /// <summary>Summary of log statistics.</summary>
    public class LogSummary
    {
        public long TotalLogEntries { get; set; }
        public long TotalTransactions { get; set; }
        public long InsertOperations { get; set; }
        public long UpdateOperations { get; set; }
        public long DeleteOperations { get; set; }
        public long DdlOperations { get; set; }
        public DateTime? FirstEntryTime { get; set; }
        public DateTime? LastEntryTime { get; set; }
        public long TotalLogSizeBytes { get; set; }
        public int CommittedTransactions { get; set; }
        public int RolledBackTransactions { get; set; }
        public int ActiveTransactions { get; set; }
        public Dictionary<string, long> OperationsByTable { get; set; } = new();
        public Dictionary<string, long> OperationsByLogin { get; set; } = new();
        public Dictionary<string, long> OperationsByType { get; set; } = new();
    }

    /// <summary>
    /// Column metadata for a table, used for schema-dependent parsing.
    /// </summary>
    public class TableColumnInfo
    {
        public string ColumnName { get; set; } = "";
        public string DataType { get; set; } = "";
        public int OrdinalPosition { get; set; }
        public bool IsNullable { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsUniqueKey { get; set; }
        public int MaxLength { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }

        /// <summary>
        /// Determines whether this column is a suitable row key for
        /// grouping modifications by row.
        /// </summary>
        public bool IsRowKey => IsPrimaryKey || IsUniqueKey || IsIdentity;
    }

    /// <summary>
    /// Detailed log entry info to extract and display.
    /// </summary>
    public class LogEntryDetail
    {
        public string CurrentLsn { get; set; } = "";
        /// <summary>
        /// Null and zero-length arrays are treated alike by the hex helpers below and produce no
        /// output.
        /// </summary>
        public byte[]? RowLogContents0 { get; set; }
        public byte[]? RowLogContents1 { get; set; }
        public byte[]? RowLogContents2 { get; set; }
        public byte[]? RowLogContents3 { get; set; }
        public byte[]? RowLogContents4 { get; set; }
        public int OffsetInRow { get; set; }
        public int ModifySize { get; set; }
        public int NumElements { get; set; }

        // Hex representations for the UI
        public string Contents0Hex => FormatHex(RowLogContents0);
        /// <summary>
        /// Only arrays 0 and 1 get flat hex strings. The bytes 0x1A, 0x2B become "1A 2B".
        /// </summary>
        public string Contents1Hex => FormatHex(RowLogContents1);

        /// <summary>
        /// This is rebuilt on every read. Arrays appear in order 0 to 4, and empty ones are skipped
        /// entirely. The placeholder line appears only when none of the five arrays has bytes.
        /// </summary>
        public string FormattedHexDump
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                AppendHexDump("RowLog Contents 0", RowLogContents0, sb);
                AppendHexDump("RowLog Contents 1", RowLogContents1, sb);
                AppendHexDump("RowLog Contents 2", RowLogContents2, sb);
                AppendHexDump("RowLog Contents 3", RowLogContents3, sb);
                AppendHexDump("RowLog Contents 4", RowLogContents4, sb);
                if (sb.Length == 0)
                    sb.AppendLine("No binary content available for this entry.");
                return sb.ToString();
            }
        }

        private static string FormatHex(byte[]? data)
        {
            if (data == null || data.Length == 0) return "";
            // BitConverter produces dash-separated pairs such as "1A-2B". Replacing the dashes
            // gives the space-separated form.
            return BitConverter.ToString(data).Replace("-", " ");
        }

        private static void AppendHexDump(string label, byte[]? data, System.Text.StringBuilder sb)
        {
            if (data == null || data.Length == 0) return;

            // The byte count in the header is the full array length, not a row count.
            sb.AppendLine($"═══ {label} ({data.Length} bytes) ═══");
            sb.AppendLine();
            sb.AppendLine("Offset    00 01 02 03 04 05 06 07  08 09 0A 0B 0C 0D 0E 0F  ASCII");
            sb.AppendLine("────────  ───────────────────────  ───────────────────────  ────────────────");

            // Each pass writes one row covering 16 bytes, and the last row may be partial. For 20
            // bytes, rows start at 00000000 and 00000010, and the second row holds 4 bytes.
            for (int offset = 0; offset < data.Length; offset += 16)
            {
                // Offset
                sb.Append($"{offset:X8}  ");

                // Hex bytes
                for (int i = 0; i < 16; i++)
                {
                    // Missing bytes in a short final row are padded with three spaces, matching
                    // the width of "XX ", so the ASCII column stays aligned with the rows above.
                    if (offset + i < data.Length)
                        sb.Append($"{data[offset + i]:X2} ");
                    else
                        sb.Append("   ");

                    // The extra space after the eighth byte splits the hex area into two groups of
                    // eight, matching the gap in the column header.
                    if (i == 7) sb.Append(' ');
                }

                sb.Append(' ');

                // ASCII
                for (int i = 0; i < 16 && offset + i < data.Length; i++)
                {
                    byte b = data[offset + i];
                    // Only printable ASCII from 32 to 126 is shown as a character, and every other
                    // byte is shown as a dot. This column is not padded, so a partial row ends
                    // early.
                    sb.Append(b >= 32 && b < 127 ? (char)b : '.');
                }

                sb.AppendLine();
            }
            // The blank line separates this section from the next array's header.
            sb.AppendLine();
        }
    }

    /// <summary>
    /// A single column value parsed from log row content.
    /// </summary>
    public class ColumnValue
    {
        public string ColumnName { get; set; } = "";
        public string DataType { get; set; } = "";
        public string? Value { get; set; }
        public bool IsNull { get; set; }
        public string HexValue { get; set; } = "";

        /// <summary>
        /// IsNull wins over Value, so IsNull true shows "NULL" even if Value holds text. A null
        /// Value with IsNull false shows an empty string.
        /// </summary>
        public string DisplayValue => IsNull ? "NULL" : (Value ?? "");
    }
}
