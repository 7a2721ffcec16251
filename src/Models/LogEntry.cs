using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PridaNix.Models
{
    public class LogEntry : INotifyPropertyChanged
    {
        /// <summary>Shown for DML rows whose base table is unrecoverable (dropped / no id_inf).</summary>
        public const string DroppedTableDisplayName = "(dropped table)";

        public long RowId { get; set; }
        public DateTime TransactionBeginTime { get; set; }
        public DateTime? TransactionEndTime { get; set; }
        public string CurrentLsn { get; set; } = "";
        public string PreviousLsn { get; set; } = "";
        public string TransactionId { get; set; } = "";
        public string Operation { get; set; } = "";
        public string Context { get; set; } = "";
        public string AllocUnitName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string LoginName { get; set; } = "";
        public string TransactionName { get; set; } = "";
        public int FileId { get; set; }
        public int PageId { get; set; }
        public int SlotId { get; set; }
        public string TransactionSid { get; set; } = "";
        public int RowLogContentLength { get; set; }
        public long LogRecordLength { get; set; }
        public string Description { get; set; } = "";
        private string _sqlText = "";
        public string SqlText
        {
            get => _sqlText;
            set { if (_sqlText == value) return; _sqlText = value ?? ""; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Physical log file path so the grid shows where each op comes from (journal vs main .ldf).</summary>
        public string SourceFilePath { get; set; } = "";
        public LogSourceType Source { get; set; }

        private bool IsDdlTransactionName =>
            Operation == "LOP_BEGIN_XACT" && DdlTransactionNames.IsDdlName(TransactionName);

        public string OperationDisplay
        {
            get
            {
                return Operation switch
                {
                    "LOP_INSERT_ROWS" => "INSERT",
                    "LOP_DELETE_ROWS" => "DELETE",
                    "LOP_MODIFY_ROW" => "UPDATE",
                    "LOP_MODIFY_COLUMNS" => "UPDATE",
                    "LOP_BEGIN_XACT" => IsDdlTransactionName ? TransactionName : "BEGIN TRAN",
                    "LOP_COMMIT_XACT" => "COMMIT",
                    "LOP_ABORT_XACT" => "ROLLBACK",
                    "LOP_CREATE_TABLE" => "CREATE TABLE",
                    "LOP_DROP_TABLE" => "DROP TABLE",
                    "LOP_ALTER_TABLE" => "ALTER TABLE",
                    "LOP_CREATE_INDEX" => "CREATE INDEX",
                    "LOP_DROP_INDEX" => "DROP INDEX",
                    _ => Operation.Replace("LOP_", "")
                };
            }
        }

        public string OperationCategory
        {
            get
            {
                return Operation switch
                {
                    "LOP_INSERT_ROWS" => "DML",
                    "LOP_DELETE_ROWS" => "DML",
                    "LOP_MODIFY_ROW" => "DML",
                    "LOP_MODIFY_COLUMNS" => "DML",
                    "LOP_BEGIN_XACT" => IsDdlTransactionName ? "DDL" : "Transaction",
                    "LOP_COMMIT_XACT" => "Transaction",
                    "LOP_ABORT_XACT" => "Transaction",
                    "LOP_ALTER_TABLE" or "LOP_DROP_TABLE" or "LOP_CREATE_TABLE" => "DDL",
                    "LOP_DROP_INDEX" or "LOP_CREATE_INDEX" => "DDL",
                    _ => Operation.Contains("XACT") ? "Transaction"
                       : Operation.Contains("INDEX") || Operation.Contains("TABLE") ? "DDL"
                       : "System"
                };
            }
        }

        public bool IsDml => OperationCategory == "DML";
        public bool IsTransaction => OperationCategory == "Transaction";
        public bool IsDdl => OperationCategory == "DDL";
        public bool IsSchemaChange => IsDdl;

        public string SchemaObjectDisplay
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TableName) && !IsDroppedTablePlaceholder(TableName))
                {
                    if (!string.IsNullOrWhiteSpace(SchemaName))
                        return SchemaName + "." + TableName;
                    return TableName;
                }

                if (!string.IsNullOrWhiteSpace(AllocUnitName) &&
                    !AllocUnitName.StartsWith("sys.", StringComparison.OrdinalIgnoreCase))
                {
                    var au = AllocUnitName;
                    var idx = au.IndexOf('.');
                    if (idx > 0)
                    {
                        var second = au.Substring(idx + 1).IndexOf('.');
                        return second > 0 ? au.Substring(0, idx + 1 + second) : au;
                    }

                    return au;
                }

                return TransactionName;
            }
        }

        /// <summary>
        /// Primary user-data DML only (Heap/Clustered/GhostedRecord). Filters LCX_INDEX_INTERIOR, SCHEMA_VERSION, etc.
        /// A blank context is treated as a user row.
        /// </summary>
        public bool IsUserRowDml
        {
            get
            {
                if (!IsDml) return false;
                var ctx = (Context ?? "").Trim();
                if (ctx.Length == 0) return true;
                return ContextIs(ctx, "LCX_HEAP") || ContextIs(ctx, "LCX_CLUSTERED") || ContextIs(ctx, "LCX_MARK_AS_GHOST");
            }
        }

        public bool IsDdlMetadataRow
        {
            get
            {
                var ctx = (Context ?? "").Trim();
                return ContextIs(ctx, "LCX_SCHEMA_VERSION")
                       || ContextIs(ctx, "LCX_SYSTEM_TABLE")
                       || ContextIs(ctx, "LCX_METADATA");
            }
        }

        public bool IsSecondaryIndexRow
        {
            get
            {
                if (!IsDml) return false;
                var ctx = (Context ?? "").Trim();
                return ctx.Contains("INDEX_LEAF", StringComparison.OrdinalIgnoreCase)
                       || ctx.Contains("INDEX_INTERIOR", StringComparison.OrdinalIgnoreCase)
                       || ContextIs(ctx, "LCX_NONCLUSTERED")
                       || ContextIs(ctx, "LCX_NON_CLUSTERED");
            }
        }

        public bool IsPageManagementRow
        {
            get
            {
                var ctx = (Context ?? "").Trim();
                return ContextIs(ctx, "LCX_PFS")
                       || ContextIs(ctx, "LCX_IAM")
                       || ContextIs(ctx, "LCX_GAM")
                       || ContextIs(ctx, "LCX_SGAM")
                       || ContextIs(ctx, "LCX_DIFF_MAP")
                       || ContextIs(ctx, "LCX_ML_MAP");
            }
        }

        public bool IsNoiseDml => IsDml && !IsUserRowDml;

        public bool IsRecoverableDml => IsUserRowDml;

        private static bool ContextIs(string ctx, string expected)
            => ctx.Equals(expected, StringComparison.OrdinalIgnoreCase);

        public bool IsDroppedTable =>
            AllocUnitName.Equals("Unknown Alloc Unit", StringComparison.OrdinalIgnoreCase) ||
            IsDroppedTablePlaceholder(TableName);

        public static bool IsDroppedTablePlaceholder(string? tableName) =>
            string.IsNullOrWhiteSpace(tableName) ||
            tableName.Equals(DroppedTableDisplayName, StringComparison.OrdinalIgnoreCase) ||
            tableName.Equals("Unknown Alloc Unit", StringComparison.OrdinalIgnoreCase);

    }
}
