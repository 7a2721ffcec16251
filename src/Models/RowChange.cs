using System;
using System.Collections.Generic;

namespace PridaNix.Models
{
    public class RowChange
    {
        public string TransactionId { get; set; } = "";
        public long RowId { get; set; }
        public DateTime ChangeTime { get; set; }
        public string CurrentLsn { get; set; } = "";
        public string TableName { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string Operation { get; set; } = "";
        public string LoginName { get; set; } = "";
        public Dictionary<string, object> BeforeValues { get; set; } = new();
        public Dictionary<string, object> AfterValues { get; set; } = new();
        public string PrimaryKeyDisplay { get; set; } = "";

        public string OperationDisplay => Operation switch
        {
            "INSERT" => "INSERT",
            "DELETE" => "DELETE",
            "UPDATE" => "UPDATE",
            _ => Operation
        };
    }

    public class ColumnChange
    {
        public string ColumnName { get; set; } = "";
        public string DataType { get; set; } = "";
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public bool IsChanged => OldValue != NewValue;
    }

    public class RecoveryScript
    {
        public RecoveryType Type { get; set; }
        public string TransactionId { get; set; } = "";
        public string TableName { get; set; } = "";
        public string SqlScript { get; set; } = "";
        public int AffectedRows { get; set; }
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        public string Description { get; set; } = "";
    }
}
