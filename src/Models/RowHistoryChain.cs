using System;
using System.Collections.Generic;

namespace PridaNix.Models
{
    /// <summary>
    /// Change history for a single row identified by its key value.
    /// Groups all log entries that touched the same row across transactions.
    /// </summary>
    public class RowHistoryChain
    {
        /// <summary>Table name.</summary>
        public string TableName { get; set; } = "";

        /// <summary>Schema name.</summary>
        public string SchemaName { get; set; } = "";

        /// <summary>The row key value (PK, IDENTITY, or unique key).</summary>
        public string RowKey { get; set; } = "";

        /// <summary>All log changes for this row, chronologically.</summary>
        public List<RowHistoryEntry> Changes { get; set; } = new();

        /// <summary>Total number of changes recorded for this row.</summary>
        public int TotalChanges => Changes.Count;

        /// <summary>Display name for tree view.</summary>
        public string DisplayName => $"{SchemaName}.{TableName} — {RowKey}";

        /// <summary>Summary for node level.</summary>
        public string Summary => $"{TotalChanges} change(s)";
    }

    /// <summary>
    /// A single change event within a row's history chain.
    /// </summary>
    public class RowHistoryEntry
    {
        public int Sequence { get; set; }
        public string Operation { get; set; } = "";
        public string OperationDisplay { get; set; } = "";
        public DateTime ChangeTime { get; set; }
        public string TransactionId { get; set; } = "";
        public string Lsn { get; set; } = "";
        public string LoginName { get; set; } = "";
        public long LogRecordLength { get; set; }
        public string TableName { get; set; } = "";
    }
}
