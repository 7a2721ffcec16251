using System;
using System.Collections.Generic;
using System.Linq;

namespace PridaNix.Models
{
    public class TransactionInfo
    {
        public string TransactionId { get; set; } = "";
        public string TransactionName { get; set; } = "";
        public string LoginName { get; set; } = "";
        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public TransactionStatus Status { get; set; }
        public string TransactionSid { get; set; } = "";
        public bool IsIsolated { get; set; }
        public List<LogEntry> Entries { get; set; } = new();
        public List<string> AffectedTables { get; set; } = new();

        public int InsertCount => Entries.Count(e => e.IsUserRowDml && e.Operation == "LOP_INSERT_ROWS");
        public int DeleteCount => Entries.Count(e => e.IsUserRowDml && e.Operation == "LOP_DELETE_ROWS");
        public int UpdateCount => Entries.Count(e => e.IsUserRowDml &&
                                                     (e.Operation == "LOP_MODIFY_ROW" || e.Operation == "LOP_MODIFY_COLUMNS"));
        public int TotalDmlOps => InsertCount + DeleteCount + UpdateCount;
        public int EntryCount => Entries.Count;
        public long TotalLogBytes => Entries.Sum(e => e.LogRecordLength);

        public string StatusDisplay => Status.ToString();

        public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - BeginTime : null;
        public string DurationDisplay => Duration.HasValue
            ? Duration.Value.TotalSeconds < 1 ? $"{Duration.Value.TotalMilliseconds:F0} ms"
            : Duration.Value.TotalMinutes < 1 ? $"{Duration.Value.TotalSeconds:F1} sec"
            : $"{Duration.Value.TotalMinutes:F1} min"
            : "Active";

        public string RecoveryPickerDisplay =>
            $"{TransactionId}  {TransactionName}  {BeginTime:HH:mm:ss}  ({TotalDmlOps} DML)";

        public string BeginLsn => Entries.Count > 0 ? Entries[0].CurrentLsn : "";
        public string EndLsn => Entries.Count > 0 ? Entries[^1].CurrentLsn : "";
        public string SidDisplay => !string.IsNullOrWhiteSpace(TransactionSid) ? TransactionSid : "—";
        public string TablesDisplay => AffectedTables.Count > 0 ? string.Join(", ", AffectedTables) : "—";

        public string EndTimeDisplay => EndTime.HasValue && EndTime.Value != default
            ? EndTime.Value.ToString("yyyy-MM-dd hh:mm:ss.fff tt")
            : "—";
        public string BeginTimeDisplay => BeginTime != default ? BeginTime.ToString("yyyy-MM-dd hh:mm:ss.fff tt") : "—";

        public bool IsLongRunning => Duration.HasValue && Duration.Value.TotalSeconds >= 60;
        public bool IsOpen => Status == TransactionStatus.Active;
        public bool IsAlert => DeleteCount > 100 || TotalDmlOps > 1000 || IsLongRunning || IsOpen;

        public string AlertReason
        {
            get
            {
                var reasons = new List<string>();
                if (DeleteCount > 100) reasons.Add($"Mass delete: {DeleteCount} rows");
                if (TotalDmlOps > 1000) reasons.Add($"Large transaction: {TotalDmlOps} operations");
                if (IsOpen) reasons.Add("Open (uncommitted)");
                else if (IsLongRunning) reasons.Add($"Long-running: {DurationDisplay}");
                return string.Join("; ", reasons);
            }
        }
    }
}
