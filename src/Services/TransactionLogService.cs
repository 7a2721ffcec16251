/*
 * Reads SQL Server transaction-log records, either from a live database through fn_dblog or from a
 * backup or log file through fn_dump_dblog, turns each result row into a LogEntry and drops noise
 * rows while it streams. Each reader opens its own connection, runs USE on that same connection,
 * builds its query text with BuildOnlineLogQuery or BuildDumpDbLogQuery, and binds the values
 * named in that text through AddFilterParameters. The static helpers work on the returned lists:
 * EnrichTransactionMetadata copies per-transaction fields onto rows that lack them, StripNoise
 * stamps DDL names and removes ghost, noise and system rows, and BuildTransactions produces the
 * transaction list that BuildSummary and BuildTimeline take. ReadNewEntriesAsync returns the
 * highest LSN it kept, so a polling caller can pass it back and resume after it. The remaining
 * async methods list databases, tables, columns and logins for the caller's filters.
 */
using System.Data;
using System.Globalization;
using PridaNix.Models;
using Microsoft.Data.SqlClient;

namespace PridaNix.Services;

/// <summary>
/// The only instance state is the read-only connection string. Every method that talks to the
/// server opens its own SqlConnection and issues its own USE on it, instead of relying on session
/// state left by an earlier call.
/// </summary>
public class TransactionLogService
{
    /// <summary>
    /// Handed unchanged to each new SqlConnection. Nothing here checks it, so a bad value surfaces
    /// only when a method builds or opens its connection.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// TryParseExact tries these formats in order when Begin Time or End Time arrives as a string
    /// rather than a DateTime. They cover the slash-separated form with a colon before
    /// milliseconds, the same form without milliseconds, and the dash-separated forms with and
    /// without milliseconds. Strings that match none of them still get a culture-invariant general
    /// parse in the readers below.
    /// </summary>
    private static readonly string[] _logDateFormats =
    {
        "yyyy/MM/dd HH:mm:ss:fff",
        "yyyy/MM/dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-dd HH:mm:ss"
    };

    public TransactionLogService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Reads the log of a live database. When <see cref="LogFilter.IncludeInactiveLog"/> is
    /// true (the default), it turns on trace flag 2537 for the duration of the scan so that
    /// fn_dblog also returns operations from the inactive portion of the log that is still
    /// on disk, not just what is in the active portion of the log.
    /// </summary>
    public async Task<List<LogEntry>> ReadOnlineLogAsync(
        string databaseName, LogFilter? filter = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Holds only the rows that survive ShouldDropDuringRead; dropped rows are never stored.
        var entries = new List<LogEntry>();
        progress?.Report($"Reading transaction log for [{databaseName}] (active + on-disk inactive)...");

        // Declared at method scope so the connection is still open when the finally block below
        // turns the trace flag back off. It is disposed only after that block has run.
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // fn_dblog reads the log of the session's current database, so USE must run on this same
        // connection first. EscapeBrackets doubles any closing bracket so the name stays one
        // identifier: a]b becomes [a]]b].
        await using (var useCmd = new SqlCommand($"USE [{EscapeBrackets(databaseName)}]", conn))
            await useCmd.ExecuteNonQueryAsync(ct);

        // A null filter counts as asking for the inactive portion too.
        bool wantInactive = filter?.IncludeInactiveLog ?? true;
        // The && short-circuits, so DBCC runs only when the inactive portion is wanted. A false
        // result means the server refused, for example for lack of permission, and the read
        // continues on the active log only.
        bool inactiveEnabled = wantInactive && await TrySetSessionTraceFlagAsync(conn, 2537, enable: true, ct);
        if (wantInactive && !inactiveEnabled)
            progress?.Report("Inactive-log scan unavailable — reading active log only.");

        // The try/finally keeps the flag from staying on for this session when the query fails or
        // is cancelled.
        try
        {
            // The query text carries only placeholders for numeric filter values; operation names
            // are written into the text as quoted literals by the builder.
            var sql = BuildOnlineLogQuery(filter);
            // Allows up to 600 seconds, since a full log scan on a busy database can run long.
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 600 };
            // Must match the placeholders the builder wrote. @minLength is bound under the same
            // MinLogRecordLength > 0 test that made BuildOnlineLogQuery emit it.
            AddFilterParameters(cmd, filter);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Counts every row read, dropped ones included. Kept entries therefore carry
            // increasing RowId values that can have gaps, e.g. 1, 2, 5 when rows 3 and 4 were
            // noise.
            long rowId = 0;
            while (await reader.ReadAsync(ct))
            {
                // An extra per-row check, so cancellation stops the loop at the next row even
                // while ReadAsync keeps returning rows.
                ct.ThrowIfCancellationRequested();
                var entry = MapLogEntry(reader, databaseName, ++rowId);
                entry.Source = LogSourceType.OnlineDatabase;
                // Drop clear noise at READ time — keeps the result set & working
                // memory proportional to what the user actually sees on a busy
                // database with huge log volume.
                if (!ShouldDropDuringRead(entry))
                {
                    entries.Add(entry);
                    // Progress fires only when the row that lands on a multiple of 5000 is kept,
                    // so a noisy stretch can skip a report.
                    if (rowId % 5000 == 0) progress?.Report($"Read {rowId:N0} log entries...");
                }
            }
        }
        finally
        {
            // Runs only when TRACEON actually succeeded. It passes CancellationToken.None so that
            // a cancelled token cannot skip the reset.
            if (inactiveEnabled)
                await TrySetSessionTraceFlagAsync(conn, 2537, enable: false, CancellationToken.None);
        }

        // The reported count is of kept rows, not of rows read.
        progress?.Report(inactiveEnabled
            ? $"Read {entries.Count:N0} log entries from [{databaseName}] (active + on-disk inactive)."
            : $"Read {entries.Count:N0} log entries from [{databaseName}].");
        return entries;
    }

    /// <summary>
    /// Reads an offline transaction log backup file and fills in the target database name.
    /// </summary>
    /// <param name="databaseName">
    /// When set, use this name for SRC and for <c>USE [database]</c> before <c>fn_dump_dblog</c>.
    /// Required for <c>.bak</c> / <c>.trn</c> because SQL Server resolves catalog views in the
    /// current database — if that is still the monitoring DB, joins (e.g. <c>LEFT JOIN sys.allocation_units</c>)
    /// resolve against the wrong database.
    /// </param>
    public async Task<List<LogEntry>> ReadOfflineLogAsync(
        string filePath, LogFilter? filter = null,
        IProgress<string>? progress = null, CancellationToken ct = default,
        string? databaseName = null)
    {
        var entries = new List<LogEntry>();
        // Lower-cased so ".TRN" and ".trn" pick the same source type below.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        progress?.Report($"Reading transaction log from {Path.GetFileName(filePath)}...");

        // The SAME connection must execute USE, fn_dump_dblog, and JOINs —
        // ADO.NET pools connections; using a different connection for verification
        // could land on a fresh default-database session even after a prior USE.
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Runs RESTORE HEADERONLY, when it is needed, on this same connection. Null means no
        // usable database name was found.
        var resolvedDb = await ResolveDumpDatabaseAsync(conn, filePath, databaseName, ct);
        // Without a name no USE runs, and the catalog joins in the dump query resolve in whatever
        // database the connection starts in.
        if (!string.IsNullOrWhiteSpace(resolvedDb))
        {
            await using var useCmd = new SqlCommand($"USE [{EscapeBrackets(resolvedDb)}]", conn);
            await useCmd.ExecuteNonQueryAsync(ct);
        }

        // The file path goes into the SQL text as a literal with its single quotes doubled, not as
        // a parameter.
        var sql = BuildDumpDbLogQuery(filePath, filter);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 600 };
        // Binds values only for placeholders the filter can produce; with a null filter nothing is
        // bound.
        AddFilterParameters(cmd, filter);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        long rowId = 0;
        // Only .trn and .bak count as backups. Any other extension, such as .ldf, is tagged as an
        // offline log file.
        var source = ext is ".trn" or ".bak"
            ? LogSourceType.BackupFile
            : LogSourceType.OfflineTransactionLog;
        // Entries are labelled with the resolved database name or, failing that, with the bare
        // file name, e.g. log.trn for a full path ending in that name.
        var dbLabel = !string.IsNullOrWhiteSpace(resolvedDb)
            ? resolvedDb
            : Path.GetFileName(filePath);

        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            // Same mapping as the online path, since the dump query returns the same column names.
            var entry = MapLogEntry(reader, dbLabel, ++rowId);
            entry.Source = source;
            // Recorded on every entry, so each row can be traced back to the file it came from.
            entry.SourceFilePath = filePath;
            // Same early-drop policy used for the online path — keeps memory
            // proportional to "interesting" rows on noisy backups.
            if (!ShouldDropDuringRead(entry))
            {
                entries.Add(entry);
                if (rowId % 5000 == 0)
                    progress?.Report($"Read {rowId:N0} log entries...");
            }
        }

        // Counts kept rows only.
        progress?.Report($"Read {entries.Count:N0} log entries from file.");
        return entries;
    }

    /// <summary>
    /// Builds an <c>fn_dump_dblog</c> invocation: the five leading arguments followed by
    /// <c>DEFAULT</c> for each of the remaining 63 file-name slots (68 arguments in total).
    /// </summary>
    public static string BuildFnDumpDblogCall(string filePath)
    {
        // Emits the two leading NULL arguments, N'DISK' and the number 1 as written, then the path
        // as an N'' literal with single quotes doubled: a'b.trn becomes N'a''b.trn'.
        var sb = new System.Text.StringBuilder();
        sb.Append("fn_dump_dblog(NULL, NULL, N'DISK', 1, N'");
        sb.Append(filePath.Replace("'", "''"));
        sb.Append('\'');

        // The 5 fixed arguments plus these 63 give 68 in total. Keep the count at 63 so the total
        // stays 68.
        for (var i = 0; i < 63; i++)
            sb.Append(", DEFAULT");

        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>Gets all online user databases.</summary>
    public async Task<List<string>> GetDatabasesAsync(CancellationToken ct = default)
    {
        var databases = new List<string>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Keeps only ONLINE databases whose database_id is above 4, which skips the four system
        // databases with ids 1 to 4. It also drops the two report-server databases by name and
        // returns the rest sorted by name.
        await using var cmd = new SqlCommand(@"
            SELECT name FROM sys.databases
            WHERE state_desc = 'ONLINE'
              AND database_id > 4
              AND name NOT IN ('ReportServer','ReportServerTempDB')
            ORDER BY name", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            databases.Add(reader.GetString(0));

        return databases;
    }

    /// <summary>Gets all columns for a given table from INFORMATION_SCHEMA and sys.indexes.</summary>
    public async Task<List<TableColumnInfo>> GetTableColumnsAsync(string databaseName, string schemaName, string tableName, CancellationToken ct = default)
    {
        var columns = new List<TableColumnInfo>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Putting USE inside the same batch makes INFORMATION_SCHEMA and the sys views resolve in
        // the target database. The pk subquery takes the columns of the PRIMARY KEY constraint.
        // The uq subquery takes the key columns of any unique index (key_ordinal > 0 leaves
        // included columns out), so a primary-key column backed by a unique index is flagged as
        // both. IsIdentity falls back to 0 when COLUMNPROPERTY returns NULL.
        var sql = $@"
            USE [{EscapeBrackets(databaseName)}];
            SELECT c.COLUMN_NAME, c.DATA_TYPE, c.ORDINAL_POSITION, c.IS_NULLABLE,
                   c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE,
                   CASE WHEN pk.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END AS IsPrimaryKey,
                   ISNULL(COLUMNPROPERTY(OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@table)), c.COLUMN_NAME, 'IsIdentity'), 0) AS IsIdentity,
                   CASE WHEN uq.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END AS IsUniqueKey
            FROM INFORMATION_SCHEMA.COLUMNS c
            LEFT JOIN (
                SELECT ku.COLUMN_NAME
                FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE ku
                    ON tc.CONSTRAINT_NAME = ku.CONSTRAINT_NAME
                   AND tc.TABLE_SCHEMA = ku.TABLE_SCHEMA
                WHERE tc.TABLE_SCHEMA = @schema AND tc.TABLE_NAME = @table
                  AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
            ) pk ON pk.COLUMN_NAME = c.COLUMN_NAME
            LEFT JOIN (
                SELECT DISTINCT sc.name AS COLUMN_NAME
                FROM sys.indexes i
                JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                JOIN sys.columns sc ON sc.object_id = ic.object_id AND sc.column_id = ic.column_id
                JOIN sys.tables t ON t.object_id = i.object_id
                JOIN sys.schemas s ON s.schema_id = t.schema_id
                WHERE s.name = @schema AND t.name = @table
                  AND i.is_unique = 1
                  AND ic.key_ordinal > 0
            ) uq ON uq.COLUMN_NAME = c.COLUMN_NAME
            WHERE c.TABLE_SCHEMA = @schema AND c.TABLE_NAME = @table
            ORDER BY c.ORDINAL_POSITION";

        await using var cmd = new SqlCommand(sql, conn);
        // Schema and table names travel as parameters and need no escaping; only the database name
        // is spliced into the text.
        cmd.Parameters.AddWithValue("@schema", schemaName);
        cmd.Parameters.AddWithValue("@table", tableName);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // IS_NULLABLE holds YES or NO. Length, precision and scale are NULL for types that
            // have none, and those become 0; a length of -1 marks max types and passes through
            // unchanged. Precision, scale and the flag columns go through Convert.ToInt32, so any
            // integer width the server returns is accepted.
            columns.Add(new TableColumnInfo
            {
                ColumnName = reader.GetString(0),
                DataType = reader.GetString(1),
                OrdinalPosition = reader.GetInt32(2),
                IsNullable = reader.GetString(3) == "YES",
                MaxLength = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                Precision = reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5)),
                Scale = reader.IsDBNull(6) ? 0 : Convert.ToInt32(reader.GetValue(6)),
                IsPrimaryKey = reader.GetInt32(7) == 1,
                IsIdentity = Convert.ToInt32(reader.GetValue(8)) == 1,
                IsUniqueKey = Convert.ToInt32(reader.GetValue(9)) == 1,
            });
        }

        // An unknown schema or table gives an empty list, not an error.
        return columns;
    }

    /// <summary>Gets distinct names from the allocation units of logged user-row DML in fn_dblog.</summary>
    public async Task<List<string>> GetAffectedTablesAsync(string databaseName, CancellationToken ct = default)
    {
        var tables = new List<string>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // PARSENAME turns a three-part unit name into schema.table: dbo.Orders.PK_Orders becomes
        // dbo.Orders, while one- or two-part names stay as they are. DISTINCT then collapses the
        // several indexes of one table into one row. Unlike ReadOnlineLogAsync, this method sets
        // no trace flag.
        var sql = $@"
            USE [{EscapeBrackets(databaseName)}];
            SELECT DISTINCT 
                CASE WHEN PARSENAME([AllocUnitName], 3) IS NOT NULL
                     THEN PARSENAME([AllocUnitName], 3) + '.' + PARSENAME([AllocUnitName], 2)
                     ELSE [AllocUnitName] END AS TableName
            FROM fn_dblog(NULL, NULL)
            WHERE [AllocUnitName] IS NOT NULL
              AND [Operation] IN ('LOP_INSERT_ROWS','LOP_DELETE_ROWS','LOP_MODIFY_ROW','LOP_MODIFY_COLUMNS')
              AND [Context] IN ('LCX_HEAP','LCX_CLUSTERED','LCX_MARK_AS_GHOST')
            ORDER BY TableName";

        // Allows the log scan up to 120 seconds.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var name = reader.GetString(0);
            // Blank names and names in the sys schema, compared case-insensitively, are dropped on
            // the client.
            if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("sys.", StringComparison.OrdinalIgnoreCase))
                tables.Add(name);
        }

        return tables;
    }

    /// <summary>Groups log entries into transactions.</summary>
    public static List<TransactionInfo> BuildTransactions(
        List<LogEntry> entries)
    {
        // Keyed case-insensitively, so IDs that differ only in hex letter case merge into one
        // transaction.
        var transactions = new Dictionary<string, TransactionInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Rows without a transaction ID, or with the all-zero ID, are left out of every
            // transaction.
            if (string.IsNullOrEmpty(entry.TransactionId) || entry.TransactionId == "0000:00000000")
                continue;

            // The first row seen for an ID fixes the transaction's name, begin time and SID, so
            // the order of entries matters. EnrichTransactionMetadata, when it has run, fills
            // these fields on rows where they were empty.
            if (!transactions.TryGetValue(entry.TransactionId, out var txn))
            {
                txn = new TransactionInfo
                {
                    TransactionId = entry.TransactionId,
                    TransactionName = entry.TransactionName,
                    BeginTime = entry.TransactionBeginTime,
                    LoginName = entry.LoginName,
                    TransactionSid = entry.TransactionSid,
                };
                transactions[entry.TransactionId] = txn;
            }

            // Entries keep their input order inside each transaction.
            txn.Entries.Add(entry);

            // Each table is added once, in order of first appearance, as schema.table when a
            // schema is known.
            var table = QualifyAffectedTable(entry);
            if (!string.IsNullOrEmpty(table) && !txn.AffectedTables.Contains(table))
                txn.AffectedTables.Add(table);

            // Keep the latest non-empty login seen for the transaction.
            if (!string.IsNullOrEmpty(entry.LoginName))
                txn.LoginName = entry.LoginName;

            // A commit or abort row settles the status. If both appear, the later one in input
            // order wins, and a transaction with neither keeps TransactionInfo's default status.
            // The end time falls back to the row's begin time when End Time was missing.
            switch (entry.Operation)
            {
                case "LOP_COMMIT_XACT":
                    txn.Status = TransactionStatus.Committed;
                    txn.EndTime = entry.TransactionEndTime ?? entry.TransactionBeginTime;
                    break;
                case "LOP_ABORT_XACT":
                    txn.Status = TransactionStatus.RolledBack;
                    txn.EndTime = entry.TransactionEndTime ?? entry.TransactionBeginTime;
                    break;
            }
        }

        // Newest first. Transactions whose begin time never parsed (MinValue) sort last.
        return transactions.Values.OrderByDescending(t => t.BeginTime).ToList();
    }

    /// <summary>Builds summary statistics from log entries and transactions.</summary>
    public static LogSummary BuildSummary(List<LogEntry> entries, List<TransactionInfo> transactions)
    {
        // These counts rely on LogEntry's IsUserRowDml, so only row changes in user tables are
        // counted.
        int ins = entries.Count(e => e.IsUserRowDml && e.Operation == "LOP_INSERT_ROWS");
        // The or belongs to the is pattern, so this reads as IsUserRowDml && (Operation is one of
        // the two), not as an or over the whole condition.
        int upd = entries.Count(e => e.IsUserRowDml && e.Operation is "LOP_MODIFY_ROW" or "LOP_MODIFY_COLUMNS");
        // Real deletes only, not ghost-cleanup marks.
        int del = entries.Count(e => e.IsUserRowDml && e.Operation == "LOP_DELETE_ROWS");
        int ddl = entries.Count(e => e.IsDdl);

        // TotalLogEntries is the sum of the four operation counts, not entries.Count, while
        // TotalLogSizeBytes sums every entry. With 10 entries of which 3 are inserts and 1 is an
        // update, TotalLogEntries is 4 but the size covers all 10 rows.
        var summary = new LogSummary
        {
            TotalLogEntries = ins + upd + del + ddl,
            TotalTransactions = transactions.Count,
            InsertOperations = ins,
            UpdateOperations = upd,
            DeleteOperations = del,
            DdlOperations = ddl,
            TotalLogSizeBytes = entries.Sum(e => e.LogRecordLength),
            CommittedTransactions = transactions.Count(t => t.Status == TransactionStatus.Committed),
            RolledBackTransactions = transactions.Count(t => t.Status == TransactionStatus.RolledBack),
            ActiveTransactions = transactions.Count(t => t.Status == TransactionStatus.Active),
        };

        // MinValue is what SafeGetDateTime returns for a missing or unparseable time, so those
        // rows are kept out of the time range. When none are left, FirstEntryTime and
        // LastEntryTime keep their defaults.
        var timedEntries = entries.Where(e => e.TransactionBeginTime > DateTime.MinValue).ToList();
        if (timedEntries.Count > 0)
        {
            summary.FirstEntryTime = timedEntries.Min(e => e.TransactionBeginTime);
            summary.LastEntryTime = timedEntries.Max(e => e.TransactionBeginTime);
        }

        // Qualify tables as schema.table so splits/expands line up with the table tree.
        foreach (var entry in entries.Where(e => e.IsUserRowDml && !string.IsNullOrEmpty(e.TableName)))
        {
            // Schema dbo and table Orders give the key dbo.Orders; a placeholder with no schema
            // stays as it is.
            var key = QualifyAffectedTable(entry);
            if (string.IsNullOrEmpty(key)) continue;
            if (!summary.OperationsByTable.ContainsKey(key))
                summary.OperationsByTable[key] = 0;
            summary.OperationsByTable[key]++;
        }

        // Counts every row that has a login, not only DML rows.
        foreach (var entry in entries.Where(e => !string.IsNullOrEmpty(e.LoginName)))
        {
            if (!summary.OperationsByLogin.ContainsKey(entry.LoginName))
                summary.OperationsByLogin[entry.LoginName] = 0;
            summary.OperationsByLogin[entry.LoginName]++;
        }

        // Every entry counts once under its OperationDisplay text.
        foreach (var entry in entries)
        {
            var opType = entry.OperationDisplay;
            if (!summary.OperationsByType.ContainsKey(opType))
                summary.OperationsByType[opType] = 0;
            summary.OperationsByType[opType]++;
        }

        return summary;
    }

    /// <summary>Builds a timeline from transactions.</summary>
    public static List<TimelineEntry> BuildTimeline(List<TransactionInfo> transactions)
    {
        var timeline = new List<TimelineEntry>();

        // Only transactions with at least one DML operation appear, oldest first, which is the
        // reverse of the order BuildTransactions returns.
        foreach (var txn in transactions.Where(t => t.TotalDmlOps > 0).OrderBy(t => t.BeginTime))
        {
            // The operation text reads e.g. 2I / 1U / 0D for two inserts and one update. The table
            // column shows at most the first three affected tables, comma-separated.
            timeline.Add(new TimelineEntry
            {
                Timestamp = txn.BeginTime,
                IsAlert = txn.IsAlert,
                AlertReason = txn.AlertReason,
                TransactionId = txn.TransactionId,
                Operation = $"{txn.InsertCount}I / {txn.UpdateCount}U / {txn.DeleteCount}D",
                TableName = string.Join(", ", txn.AffectedTables.Take(3)),
                LoginName = txn.LoginName,
                Description = $"{txn.StatusDisplay} — {txn.DurationDisplay}",
            });
        }

        return timeline;
    }

    // ── Private query builders ──────────────────────────────────────────

    private string BuildOnlineLogQuery(LogFilter? filter)
    {
        // Builds the fn_dblog query with a WHERE clause left open at the end. Every appended
        // condition therefore starts with AND, and ReadNewEntriesAsync can append its LSN bound
        // after the returned text.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SELECT ");
        sb.AppendLine("  [Current LSN], [Previous LSN], [Transaction ID], [Operation], [Context],");
        sb.AppendLine("  [Transaction Name], [Transaction SID],");
        // SUSER_SNAME resolves the SID on the server, and the alias matches the Login Name column
        // that MapLogEntry reads.
        sb.AppendLine("  SUSER_SNAME([Transaction SID]) AS [Login Name],");
        sb.AppendLine("  [Begin Time], [End Time],");
        sb.AppendLine("  [AllocUnitName],");
        sb.AppendLine("  [Page ID], [Slot ID], [RowLog Contents 0],");
        sb.AppendLine("  [Log Record Length], [Description]");
        // No LSN bounds are given, so the whole log that fn_dblog exposes is scanned and then
        // narrowed only by the WHERE clauses.
        sb.AppendLine("FROM fn_dblog(NULL, NULL)");
        sb.AppendLine("WHERE [Operation] IS NOT NULL");
        AppendUserRowContextFilter(sb, "[Operation]", "[Context]");
        if (filter != null)
        {
            if (filter.OperationFilter.Count > 0)
            {
                // Each name is quoted with its single quotes doubled, and a null becomes an empty
                // string: LOP_INSERT_ROWS and a'b give IN ('LOP_INSERT_ROWS','a''b').
                var ops = string.Join(",", filter.OperationFilter.Select(o => $"'{(o ?? "").Replace("'", "''")}'"));
                sb.AppendLine($" AND [Operation] IN ({ops})");
            }
            if (filter.ExcludeSystemTransactions)
            {
                // Removes the listed operations on the server, before any of those rows reach the
                // client.
                sb.AppendLine(" AND [Operation] NOT IN (\r\n" +
                    "                    'LOP_FORMAT_PAGE','LOP_HOBT_DELTA','LOP_HOBT_DDL','LOP_COUNT_DELTA',\r\n" +
                    "                    'LOP_LOCK_XACT','LOP_INSYSXACT','LOP_SET_FREE_SPACE','LOP_SET_BITS',\r\n" +
                    "                    'LOP_FILE_HDR_MODIFY','LOP_BUF_WRITE','LOP_RESET_VERSION_INFO',\r\n" +
                    "                    'LOP_XACT_CKPT','LOP_BEGIN_CKPT','LOP_END_CKPT','LOP_MARK_SAVEPOINT',\r\n" +
                    "                    'LOP_CALLBACK_REFRESH','LOP_SHRINK_NOOP','LOP_FILE_HDR_NOOP',\r\n" +
                    "                    'LOP_TEXT_INFO','LOP_INVALIDATE_PAGE','LOP_INVALIDATE_CACHE','LOP_PREP_XACT','LOP_FORGET_XACT',\r\n" +
                    "                    'LOP_REPL_NOOP','LOP_SORT_BEGIN','LOP_SORT_END','LOP_SORT_EXTENT',\r\n" +
                    "                    'LOP_HEAP_REORG','LOP_EXPUNGE_ROWS','LOP_DELETE_SPLIT',\r\n" +
                    "                    'LOP_MODIFY_HEADER','LOP_COPY_VERSION_INFO')");
                // ISNULL makes a NULL unit name compare as empty, so such rows are kept instead of
                // being lost to a NULL comparison.
                sb.AppendLine(" AND ISNULL([AllocUnitName],'') NOT LIKE 'sys.%'");
                // Don't drop unknown-unit DML yet — the Context filter requires user-table DML rows.
                // Ghost cleanup / index ghosts are removed in StripNoise after enrichment.
                sb.AppendLine(" AND (\r\n" +
                    "                    ISNULL([AllocUnitName],'') <> 'Unknown Alloc Unit'\r\n" +
                    "                    OR [Operation] IN ('LOP_INSERT_ROWS','LOP_DELETE_ROWS','LOP_MODIFY_ROW','LOP_MODIFY_COLUMNS')\r\n" +
                    "                )");
            }
            // Emitted under the same condition that AddFilterParameters uses to bind @minLength;
            // the two must stay in step.
            if (filter.MinLogRecordLength > 0)
                sb.AppendLine(" AND [Log Record Length] >= @minLength");
        }

        return sb.ToString();
    }

    /// <summary>Query over an offline log-file dump, keeping the same `[Current LSN]`
    /// / `[Transaction ID]` shape so <see cref="MapLogEntry"/> works unchanged.
    /// Adds LEFT JOINs through <c>sys.allocation_units</c> → <c>sys.partitions</c>
    /// → <c>sys.indexes</c> so rows with an empty AllocUnitName in fn_dump_dblog's
    /// output still resolve to a table name from the catalog.</summary>
    private string BuildDumpDbLogQuery(string filePath, LogFilter? filter)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("SELECT ");
        sb.AppendLine("  d.[Current LSN], d.[Previous LSN], d.[Transaction ID], d.[Operation], d.[Context],");
        sb.AppendLine("  d.[Transaction Name], d.[Transaction SID],");
        sb.AppendLine("  SUSER_SNAME(d.[Transaction SID]) AS [Login Name],");
        sb.AppendLine("  d.[Begin Time], d.[End Time],");
        // For rows with an empty AllocUnitName, fall back to the
        // catalog views so TableName can still be filled in.
        sb.AppendLine("  COALESCE(\r\n" +
            "            NULLIF(d.[AllocUnitName], ''),\r\n" +
            "            CASE WHEN p.object_id IS NOT NULL THEN\r\n" +
            "                OBJECT_SCHEMA_NAME(p.object_id) + N'.' + OBJECT_NAME(p.object_id)\r\n" +
            "                + CASE WHEN i.name IS NOT NULL THEN N'.' + i.name ELSE N'' END\r\n" +
            "            END\r\n" +
            "          ) AS [AllocUnitName],");
        sb.AppendLine("  d.[Page ID], d.[Slot ID], d.[RowLog Contents 0],");
        sb.AppendLine("  d.[Log Record Length], d.[Description]");
        // fn_dump_dblog takes 68 arguments; every unused file-name slot must be DEFAULT.
        sb.Append("FROM ");
        sb.Append(BuildFnDumpDblogCall(filePath));
        sb.AppendLine(" AS d");
        // The LEFT JOINs keep every dump row, even when its allocation unit is unknown to the
        // current database's catalog.
        sb.AppendLine("LEFT JOIN sys.allocation_units au ON au.allocation_unit_id = d.[AllocUnitId]");
        sb.AppendLine("LEFT JOIN sys.partitions p ON p.partition_id = au.container_id");
        sb.AppendLine("LEFT JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id");
        sb.AppendLine("WHERE d.[Operation] IS NOT NULL");
        // Passing the d.-prefixed column names lets the same context clause serve this aliased
        // query.
        AppendUserRowContextFilter(sb, "d.[Operation]", "d.[Context]");
        // This is the only filter setting that shapes the dump query, here as a list of excluded
        // transaction names. The ISNULL keeps rows that have no transaction name.
        if (filter?.ExcludeSystemTransactions == true)
            sb.AppendLine(" AND ISNULL(d.[Transaction Name],'') NOT IN ('AutoStat','SplitPage','IndexBuild','AllocGAM','AllocSGAM','AllocPFS')");

        return sb.ToString();
    }

    /// <summary>
    /// fn_dump_dblog resolves object references in the current database context.
    /// When the caller gave no database name (or a file name instead), read the
    /// database name from the backup header.
    /// </summary>
    private static async Task<string?> ResolveDumpDatabaseAsync(
        SqlConnection conn,
        string filePath,
        string? preferred,
        CancellationToken ct)
    {
        // A non-blank name is used as given unless it ends in .trn, .bak, .ldf or .mdf, in which
        // case it is treated as a file name. Sales is returned as it stands; Sales.bak falls
        // through to the header read.
        if (!string.IsNullOrWhiteSpace(preferred)
            && !preferred.EndsWith(".trn", StringComparison.OrdinalIgnoreCase)
            && !preferred.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
            && !preferred.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase)
            && !preferred.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
            return preferred;

        try
        {
            // Runs on the caller's connection, so the header read and the later USE share one
            // session.
            var sql = $"RESTORE HEADERONLY FROM DISK = N'{filePath.Replace("'", "''")}'";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Only the first header row, that is the first backup set in the file, is consulted.
            if (await reader.ReadAsync(ct))
            {
                // GetOrdinal throws if the column is absent, and the catch below turns that into
                // null.
                int dbOrdinal = reader.GetOrdinal("DatabaseName");
                if (!reader.IsDBNull(dbOrdinal))
                    return reader.GetString(dbOrdinal);
            }
        }
        catch
        {
            // ignore — no header: keep the connection's current database
        }

        // Any failure, a cancelled token included, ends here with null. The caller then skips USE
        // and labels entries with the file name.
        return null;
    }

    /// <summary>
    /// Binds values for the placeholders the builders may emit. Each condition must match the one
    /// that wrote its placeholder, or the server reports an undeclared variable.
    /// </summary>
    private static void AddFilterParameters(SqlCommand cmd, LogFilter? filter)
    {
        if (filter == null) return;
        if (!string.IsNullOrEmpty(filter.TableFilter))
            cmd.Parameters.AddWithValue("@tableFilter", filter.TableFilter);
        if (filter.MinLogRecordLength > 0)
            cmd.Parameters.AddWithValue("@minLength", filter.MinLogRecordLength);
    }

    /// <summary>
    /// Builds one LogEntry from the current reader row by column name, so the online and dump
    /// queries need matching column aliases but not matching column order. Missing or NULL columns
    /// map to empty or zero values through the helpers below.
    /// </summary>
    private static LogEntry MapLogEntry(SqlDataReader reader, string databaseName, long rowId)
    {
        var allocUnit = SafeGetString(reader, "AllocUnitName");
        string tableName = "", schemaName = "";

        if (!string.IsNullOrEmpty(allocUnit))
        {
            // For the placeholder the schema stays empty, and AllocUnitName keeps the raw text.
            if (allocUnit.Equals("Unknown Alloc Unit", StringComparison.OrdinalIgnoreCase))
            {
                // Dropped table — SQL Server can no longer resolve the allocation unit to a
                // name. Show a clear placeholder instead of the raw "Unknown Alloc Unit".
                tableName = "(dropped table)";
            }
            else
            {
                // Only the first two dot-separated parts are used. dbo.Orders.PK_Orders gives
                // schema dbo and table Orders, while a single part such as Orders becomes the
                // table with no schema.
                var parts = allocUnit.Split('.');
                if (parts.Length >= 2) { schemaName = parts[0]; tableName = parts[1]; }
                else tableName = parts[0];
            }
        }

        // Page ID is read twice and split by the two parsers. For RowLog Contents 0 only the byte
        // count is kept, not the bytes.
        return new LogEntry
        {
            RowId = rowId,
            CurrentLsn = SafeGetString(reader, "Current LSN"),
            PreviousLsn = SafeGetString(reader, "Previous LSN"),
            TransactionId = SafeGetString(reader, "Transaction ID"),
            Operation = SafeGetString(reader, "Operation"),
            Context = SafeGetString(reader, "Context"),
            TransactionName = SafeGetString(reader, "Transaction Name"),
            TransactionSid = SafeGetString(reader, "Transaction SID"),
            LoginName = SafeGetString(reader, "Login Name"),
            TransactionBeginTime = SafeGetDateTime(reader, "Begin Time"),
            TransactionEndTime = SafeGetNullableDateTime(reader, "End Time"),
            AllocUnitName = allocUnit,
            TableName = tableName,
            SchemaName = schemaName,
            DatabaseName = databaseName,
            FileId = ParsePageFileId(SafeGetString(reader, "Page ID")),
            PageId = ParsePagePageId(SafeGetString(reader, "Page ID")),
            SlotId = SafeGetInt(reader, "Slot ID"),
            LogRecordLength = SafeGetLong(reader, "Log Record Length"),
            Description = SafeGetString(reader, "Description"),
            RowLogContentLength = SafeGetByteLength(reader, "RowLog Contents 0"),
        };
    }

    /// <summary>
    /// Returns "" when the column is missing (GetOrdinal throws and is caught) or NULL. Binary
    /// values become 0x plus uppercase hex, e.g. the bytes 01 05 give 0x0105, which is how
    /// Transaction SID ends up as text. Every other value goes through ToString.
    /// </summary>
    private static string SafeGetString(SqlDataReader reader, string column)
    {
        try { var o = reader.GetOrdinal(column); return reader.IsDBNull(o) ? "" : reader.GetValue(o) is byte[] b ? "0x" + Convert.ToHexString(b) : reader.GetValue(o)?.ToString() ?? ""; }
        catch { return ""; }
    }
    /// <summary>
    /// int values pass through, numeric strings are parsed, and other types go through
    /// Convert.ToInt32. A missing column, NULL or a failed conversion gives 0.
    /// </summary>
    private static int SafeGetInt(SqlDataReader reader, string column)
    {
        try {
            var o = reader.GetOrdinal(column);
            if (reader.IsDBNull(o)) return 0;
            var v = reader.GetValue(o);
            return v switch { int i => i, string s when int.TryParse(s, out var p) => p, _ => Convert.ToInt32(v) };
        } catch { return 0; }
    }

    /// <summary>
    /// <c>Page ID</c> from fn_dblog is "FileId:HexPageId" (Microsoft documents it as <c>hex</c>).
    /// Parse explicitly as base-16 — never trust the value as decimal string.
    /// </summary>
    private static int ParsePageFileId(string pageIdStr)
    {
        // The text before the colon is parsed as hex, so 000a:00000049 gives file 10. No colon, a
        // leading colon or unparseable text gives 0.
        if (string.IsNullOrEmpty(pageIdStr)) return 0;
        var colonIdx = pageIdStr.IndexOf(':');
        if (colonIdx <= 0) return 0;
        return int.TryParse(pageIdStr[..colonIdx], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var fid) ? fid : 0;
    }

    /// <summary>Page ID from fn_dblog is documented as hex (e.g. "0001:00000049"). Hex-decode it
    /// to the page number used by DBCC PAGE. Log Record Length stays decimal.</summary>
    private static int ParsePagePageId(string pageIdStr)
    {
        if (string.IsNullOrEmpty(pageIdStr)) return 0;
        var colonIdx = pageIdStr.IndexOf(':');
        // The part after the colon, or the whole string when there is no colon, is parsed as hex:
        // 00000049 gives 73. Unparseable text gives 0.
        return int.TryParse(colonIdx < 0 ? pageIdStr : pageIdStr[(colonIdx + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Convert.ToInt64 widens any numeric type. A missing column, NULL or an unconvertible value
    /// gives 0.
    /// </summary>
    private static long SafeGetLong(SqlDataReader reader, string column)
    {
        try { var o = reader.GetOrdinal(column); return reader.IsDBNull(o) ? 0L : Convert.ToInt64(reader.GetValue(o)); }
        catch { return 0L; }
    }
    /// <summary>
    /// DateTime.MinValue stands for "no time": NULL, a missing column, an unparseable string and
    /// any other type all return it, and EnrichTransactionMetadata and BuildSummary test for it.
    /// Strings try the exact formats first, then a culture-invariant general parse.
    /// </summary>
    private static DateTime SafeGetDateTime(SqlDataReader reader, string column)
    {
        try {
            var o = reader.GetOrdinal(column);
            if (reader.IsDBNull(o)) return DateTime.MinValue;
            var v = reader.GetValue(o);
            if (v is DateTime dt) return dt;
            if (v is string s)
            {
                if (DateTime.TryParseExact(s, _logDateFormats, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var parsed))
                    return parsed;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fallback))
                    return fallback;
            }
            return DateTime.MinValue;
        } catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Parses the same way as SafeGetDateTime, but every failure gives null instead of MinValue.
    /// This lets BuildTransactions and EnrichTransactionMetadata tell a missing End Time apart from
    /// a real one.
    /// </summary>
    private static DateTime? SafeGetNullableDateTime(SqlDataReader reader, string column)
    {
        try
        {
            var o = reader.GetOrdinal(column);
            if (reader.IsDBNull(o))
                return null;
            var v = reader.GetValue(o);
            if (v is DateTime dt) return dt;
            if (v is string s)
            {
                if (DateTime.TryParseExact(s, _logDateFormats, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var parsed))
                    return parsed;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fallback))
                    return fallback;
            }
            return null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Only binary values count, and the result is their byte count. Any other type, NULL or a
    /// missing column gives 0.
    /// </summary>
    private static int SafeGetByteLength(SqlDataReader reader, string column)
    {
        try {
            var o = reader.GetOrdinal(column);
            if (reader.IsDBNull(o)) return 0;
            return reader.GetValue(o) is byte[] bytes ? bytes.Length : 0;
        } catch { return 0; }
    }

    /// <summary>
    /// Incremental read for polling. It returns only the kept rows whose Current LSN is above
    /// sinceLastLsn, plus the highest LSN among them to pass back on the next call. A null or empty
    /// sinceLastLsn reads everything, like ReadOnlineLogAsync but with a shorter timeout and no
    /// periodic progress.
    /// </summary>
    public async Task<(List<LogEntry> newEntries, string lastLsn)> ReadNewEntriesAsync(
        string databaseName, string? sinceLastLsn, LogFilter? filter = null, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var entries = new List<LogEntry>();
        // With no kept rows, the returned LSN is the one passed in, or "" when none was given.
        var lastLsn = sinceLastLsn ?? "";

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Same USE-before-fn_dblog requirement as ReadOnlineLogAsync. Here no progress message
        // reports a refused trace flag.
        await using var useCmd = new SqlCommand($"USE [{EscapeBrackets(databaseName)}]", conn);
        await useCmd.ExecuteNonQueryAsync(ct);

        // Monitoring also honours the inactive-log setting, so freshly-minted events
        // that are already behind the active log point still surface on the dashboard.
        bool wantInactive = filter?.IncludeInactiveLog ?? true;
        bool inactiveEnabled = wantInactive && await TrySetSessionTraceFlagAsync(conn, 2537, enable: true, ct);
        try
        {
            var sql = BuildOnlineLogQuery(filter);
            // Appended after the open WHERE chain that BuildOnlineLogQuery ends with. The server
            // compares the LSN as text.
            if (!string.IsNullOrEmpty(sinceLastLsn))
                sql += "\n AND [Current LSN] > @sinceLsn";

            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
            AddFilterParameters(cmd, filter);
            if (!string.IsNullOrEmpty(sinceLastLsn))
                cmd.Parameters.AddWithValue("@sinceLsn", sinceLastLsn);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            long rowId = 0;
            while (await reader.ReadAsync(ct))
            {
                // rowId restarts at 1 on every call, so RowId values repeat across polls.
                var entry = MapLogEntry(reader, databaseName, ++rowId);
                entry.Source = LogSourceType.OnlineDatabase;
                // Same early-drop policy as ReadOnlineLogAsync — keeps noise rows
                // of a busy database out of the monitor's result on every poll.
                if (ShouldDropDuringRead(entry)) continue;
                entries.Add(entry);
                // Uses ordinal text comparison, so 00000025:00000140:0002 beats
                // 00000025:00000140:0001. Dropped rows never advance lastLsn, so noise that
                // follows the last kept row is read and dropped again on the next poll.
                if (string.Compare(entry.CurrentLsn, lastLsn, StringComparison.Ordinal) > 0)
                    lastLsn = entry.CurrentLsn;
            }
        }
        finally
        {
            // Mirrors ReadOnlineLogAsync: the flag is reset only if it was enabled, with a token
            // that cannot skip the reset.
            if (inactiveEnabled)
                await TrySetSessionTraceFlagAsync(conn, 2537, enable: false, CancellationToken.None);
        }

        progress?.Report($"Monitor: {entries.Count} new entries detected.");
        return (entries, lastLsn);
    }

    /// <summary>DBCC TRACEON/TRACEOFF for the current session. Returns false when the
    /// server rejects it (e.g. insufficient permissions) so the caller can degrade.</summary>
    private static async Task<bool> TrySetSessionTraceFlagAsync(SqlConnection conn, int flag, bool enable, CancellationToken ct)
    {
        // Without a -1 argument, DBCC TRACEON and TRACEOFF apply to the current session only,
        // which is why callers pair them on one connection.
        var commandFormat = enable ? "DBCC TRACEON({0})" : "DBCC TRACEOFF({0})";
        try
        {
            await using var cmd = new SqlCommand(string.Format(commandFormat, flag), conn) { CommandTimeout = 15 };
            await cmd.ExecuteNonQueryAsync(ct);
            // Returns true only after the server accepted the command. Any exception, cancellation
            // included, gives false.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Lists one database's user tables as schema.table, the same form QualifyAffectedTable
    /// produces, sorted by schema and then by table.
    /// </summary>
    public async Task<List<string>> GetTablesForFilterAsync(string databaseName, CancellationToken ct = default)
    {
        var tables = new List<string>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // is_ms_shipped = 0 leaves out objects that ship with SQL Server.
        var sql = $@"
            USE [{EscapeBrackets(databaseName)}];
            SELECT s.name + '.' + t.name
            FROM sys.tables t
            JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE t.is_ms_shipped = 0
            ORDER BY s.name, t.name";

        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            tables.Add(reader.GetString(0));

        return tables;
    }

    public async Task<List<string>> GetLoginsForFilterAsync(CancellationToken ct = default)
    {
        var logins = new List<string>();
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // Types S, U and G are SQL logins, Windows logins and Windows groups. Names starting with
        // ## or with NT followed by a space are left out.
        await using var cmd = new SqlCommand(@"
            SELECT name FROM sys.server_principals
            WHERE type IN ('S','U','G')
              AND name NOT LIKE '##%'
              AND name NOT LIKE 'NT %'
            ORDER BY name", conn) { CommandTimeout = 30 };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            logins.Add(reader.GetString(0));

        return logins;
    }

    /// <summary>
    /// Doubles closing brackets for use inside [ ]; an opening bracket needs no escape there. x]y
    /// becomes x]]y.
    /// </summary>
    private static string EscapeBrackets(string name) => name.Replace("]", "]]");

    /// <summary>
    /// Begin time, login, transaction name and SID are not present on every row of a
    /// transaction. Collect them per transaction (values from the BEGIN row win, otherwise
    /// the first non-empty value) and fill them into the rows where they are missing.
    /// </summary>
    public static void EnrichTransactionMetadata(IList<LogEntry> entries)
    {
        if (entries.Count == 0) return;

        // Four maps keyed case-insensitively by transaction ID, filled in the first pass and read
        // in the second. Two passes are needed because the row that holds a value can appear
        // anywhere in the list.
        var beginByTxn = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var loginByTxn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nameByTxn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sidByTxn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.TransactionId) || entry.TransactionId == "0000:00000000")
                continue;

            // Begin time follows its own rule: the last row with a real begin time wins, whatever
            // its operation. An End Time stands in only until such a row appears.
            if (entry.TransactionBeginTime > DateTime.MinValue)
                beginByTxn[entry.TransactionId] = entry.TransactionBeginTime;
            else if (entry.TransactionEndTime != null && !beginByTxn.ContainsKey(entry.TransactionId))
                beginByTxn[entry.TransactionId] = entry.TransactionEndTime.Value;

            // A BEGIN row overwrites; other rows only fill an empty slot. Rows MODIFY with login
            // a, BEGIN with b and COMMIT with c give b; without the BEGIN row they give a.
            bool isBegin = entry.Operation == "LOP_BEGIN_XACT";
            if (!string.IsNullOrEmpty(entry.LoginName))
                if (isBegin || !loginByTxn.ContainsKey(entry.TransactionId))
                    loginByTxn[entry.TransactionId] = entry.LoginName;

            if (!string.IsNullOrEmpty(entry.TransactionName))
                if (isBegin || !nameByTxn.ContainsKey(entry.TransactionId))
                    nameByTxn[entry.TransactionId] = entry.TransactionName;

            if (!string.IsNullOrEmpty(entry.TransactionSid))
                if (isBegin || !sidByTxn.ContainsKey(entry.TransactionId))
                    sidByTxn[entry.TransactionId] = entry.TransactionSid;
        }

        // The second pass fills only empty fields and never overwrites a value a row already has.
        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.TransactionId) || entry.TransactionId == "0000:00000000")
                continue;

            if (entry.TransactionBeginTime == DateTime.MinValue &&
                beginByTxn.TryGetValue(entry.TransactionId, out var b))
                entry.TransactionBeginTime = b;

            if (string.IsNullOrEmpty(entry.LoginName) &&
                loginByTxn.TryGetValue(entry.TransactionId, out var l))
                entry.LoginName = l;

            if (string.IsNullOrEmpty(entry.TransactionName) &&
                nameByTxn.TryGetValue(entry.TransactionId, out var n))
                entry.TransactionName = n;

            if (string.IsNullOrEmpty(entry.TransactionSid) &&
                sidByTxn.TryGetValue(entry.TransactionId, out var s))
                entry.TransactionSid = s;
        }
    }

    /// <summary>
    /// The name is trimmed and matched case-insensitively, so "  update " matches. The prefix tests
    /// catch forms such as CREATE TABLE or ALTER INDEX. A blank name gives false.
    /// </summary>
    public static bool IsKnownUserTxnName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var t = name.Trim();
        return t.Equals("INSERT", StringComparison.OrdinalIgnoreCase)
            || t.Equals("UPDATE", StringComparison.OrdinalIgnoreCase)
            || t.Equals("DELETE", StringComparison.OrdinalIgnoreCase)
            || t.Equals("MERGE", StringComparison.OrdinalIgnoreCase)
            || t.Equals("INSERT EXEC", StringComparison.OrdinalIgnoreCase)
            || t.Equals("BULK INSERT", StringComparison.OrdinalIgnoreCase)
            || t.Equals("SELECT INTO", StringComparison.OrdinalIgnoreCase)
            || t.Equals("user_transaction", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("ALTER", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("DROP", StringComparison.OrdinalIgnoreCase)
            || t.Equals("DROPOBJ", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank name counts as system here, the opposite default of IsKnownUserTxnName. Callers that
    /// need otherwise test for blank themselves, as IsNamedSystemTxn and FilterSystemTransactions
    /// do.
    /// </summary>
    public static bool IsKnownSystemTxnName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        var t = name.Trim();
        return t.Equals("FCB_REPLICA", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Checkpoint", StringComparison.OrdinalIgnoreCase)
            || t.Equals("LazyWriter", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("GhostCleanup", StringComparison.OrdinalIgnoreCase)
            || t.Contains("GhostCleanup", StringComparison.OrdinalIgnoreCase)
            || t.Equals("AutoStats", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("dbmgr", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("dbid=", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Query Store", StringComparison.OrdinalIgnoreCase)
            || t.Contains("system_health", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on the transaction name or the description, case-insensitively. A null entry does
    /// not count as ghost cleanup.
    /// </summary>
    public static bool IsGhostCleanup(LogEntry? e)
    {
        if (e == null) return false;
        if (!string.IsNullOrEmpty(e.TransactionName) &&
            e.TransactionName.Contains("GhostCleanup", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.IsNullOrEmpty(e.Description) &&
            e.Description.Contains("GhostCleanup", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    /// <summary>
    /// A blank name gives false here, even though IsKnownSystemTxnName treats blank as system. A
    /// name that matches both lists counts as user work.
    /// </summary>
    public static bool IsNamedSystemTxn(LogEntry? e)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.TransactionName))
            return false;
        return IsKnownSystemTxnName(e.TransactionName) && !IsKnownUserTxnName(e.TransactionName);
    }

    /// <summary>
    /// Stamps DDL objects onto "Unknown Alloc Unit" rows from the same transaction.
    /// The BEGIN row of a DDL transaction may carry the dropped-table placeholder;
    /// the transaction's real table lives on other rows that share the TransactionId.
    /// Without this, the DDL tab shows "(dropped table)".
    /// </summary>
    public static void StampDdlObjectNames(IList<LogEntry> entries)
    {
        if (entries.Count == 0) return;

        // Groups rows case-insensitively by transaction ID and skips rows without an ID or with
        // the all-zero ID. In each group only the first BEGIN row that
        // DdlTransactionNames.IsDdlName accepts is changed.
        foreach (var g in entries.GroupBy(e => e.TransactionId, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(g.Key) || g.Key == "0000:00000000")
                continue;

            var ddlBegin = g.FirstOrDefault(e =>
                e.Operation == "LOP_BEGIN_XACT" && DdlTransactionNames.IsDdlName(e.TransactionName));
            if (ddlBegin == null) continue;

            if (LogEntry.IsDroppedTablePlaceholder(ddlBegin.TableName))
            {
                // The first row in list order that has a real name outside sys supplies the table.
                var src = g.FirstOrDefault(e =>
                    !LogEntry.IsDroppedTablePlaceholder(e.TableName) &&
                    !e.SchemaName.Equals("sys", StringComparison.OrdinalIgnoreCase) &&
                    !e.TableName.StartsWith("sys", StringComparison.OrdinalIgnoreCase));
                if (src != null)
                {
                    ddlBegin.TableName = src.TableName;
                    ddlBegin.SchemaName = src.SchemaName;
                    // AllocUnitName is copied only when it is empty; a row mapped from Unknown
                    // Alloc Unit keeps that text.
                    if (string.IsNullOrEmpty(ddlBegin.AllocUnitName))
                        ddlBegin.AllocUnitName = src.AllocUnitName;
                }
            }

            // The description is filled whether or not a table name was found. Entries are changed
            // in place.
            if (string.IsNullOrWhiteSpace(ddlBegin.Description))
                ddlBegin.Description =
                    "Object definition changed. The original T-SQL is not stored in the log.";
        }
    }

    /// <summary>
    /// When <paramref name="exclude"/> is set, keeps only transactions that look like user work:
    /// those whose BEGIN row carries a known user transaction name, and those not named as
    /// system work that contain no system-named or ghost-cleanup rows and either touch a user
    /// table or carry a user transaction name.
    /// </summary>
    public static List<LogEntry> FilterSystemTransactions(IEnumerable<LogEntry> entries, bool exclude)
    {
        // A List is used as it is, so with exclude false the caller gets back the same instance it
        // passed in.
        var all = entries as List<LogEntry> ?? entries.ToList();
        if (!exclude) return all;

        // Transactions with a known user name on the BEGIN row are always kept.
        var userTxnIds = new HashSet<string>(
            all.Where(e => e.Operation == "LOP_BEGIN_XACT" && IsKnownUserTxnName(e.TransactionName))
               .Select(e => e.TransactionId)
               .Where(id => !string.IsNullOrEmpty(id) && id != "0000:00000000"),
            StringComparer.OrdinalIgnoreCase);

        foreach (var g in all.GroupBy(e => e.TransactionId, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(g.Key) || g.Key == "0000:00000000")
                continue;
            if (userTxnIds.Contains(g.Key))
                continue;

            // Empty when the group has no BEGIN row in this list.
            var beginName = g.FirstOrDefault(e => e.Operation == "LOP_BEGIN_XACT")?.TransactionName ?? "";

            // Groups whose BEGIN name is a known system name are skipped. IsKnownSystemTxnName
            // counts blank as system, so the second test lets unnamed groups through to the checks
            // below.
            if (!IsKnownSystemTxnName(beginName) || string.IsNullOrWhiteSpace(beginName))
            {
                // Any row labelled as system work or ghost cleanup disqualifies the transaction.
                bool hasSystemRow = g.Any(e =>
                    (!string.IsNullOrWhiteSpace(e.TransactionName) && IsKnownSystemTxnName(e.TransactionName)) ||
                    (!string.IsNullOrEmpty(e.Description) &&
                     e.Description.Contains("GhostCleanup", StringComparison.OrdinalIgnoreCase)));
                if (!hasSystemRow)
                {
                    // To be kept here, a group needs a user-table row change with a table name. A
                    // group with only BEGIN and COMMIT rows and a blank name is dropped.
                    if (g.Any(e => e.IsUserRowDml && !string.IsNullOrEmpty(e.TableName)))
                        userTxnIds.Add(g.Key);
                    else if (IsKnownUserTxnName(beginName))
                        userTxnIds.Add(g.Key);
                }
            }
        }

        // Input order is preserved.
        return all.Where(e => userTxnIds.Contains(e.TransactionId)).ToList();
    }

    private static string QualifyAffectedTable(LogEntry? entry)
    {
        // dbo and Orders give dbo.Orders. A table with no schema, or a name that already contains
        // a dot, is returned unchanged.
        if (entry == null || string.IsNullOrEmpty(entry.TableName)) return "";
        if (string.IsNullOrEmpty(entry.SchemaName) || entry.TableName.Contains('.'))
            return entry.TableName;
        return entry.SchemaName + "." + entry.TableName;
    }

    /// <summary>
    /// Stamps DDL object names, then drops background "GhostCleanup" rows, noise DML and
    /// non-clustered index ghost deletes. When <paramref name="excludeSystem"/> is <c>true</c>,
    /// the result additionally goes through <see cref="FilterSystemTransactions"/>.
    /// </summary>
    public static List<LogEntry> StripNoise(IEnumerable<LogEntry> entries, bool excludeSystem = true)
    {
        // Reuses a List the same way FilterSystemTransactions does. The stamping step changes
        // LogEntry objects in place either way.
        var list = entries as List<LogEntry> ?? entries.ToList();
        // Runs before any filtering, so DDL BEGIN rows are stamped while the rows carrying the
        // real table name are still present.
        StampDdlObjectNames(list);

        // Allocation units that received DML on heap / clustered data pages. A ghost delete
        // on any other allocation unit belongs to a non-clustered index.
        var dataPageAllocUnits = new HashSet<string>(
            list.Where(e => e.IsDml &&
                            (string.Equals(e.Context, "LCX_HEAP", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(e.Context, "LCX_CLUSTERED", StringComparison.OrdinalIgnoreCase)) &&
                            !string.IsNullOrWhiteSpace(e.AllocUnitName))
                .Select(e => e.AllocUnitName),
            StringComparer.OrdinalIgnoreCase);

        // Deferred: the predicate runs once, when FilterSystemTransactions or ToList enumerates
        // it.
        var filtered = list.Where(e =>
        {
            if (IsGhostCleanup(e) || e.IsNoiseDml)
                return false;
            if (IsNonClusteredIndexGhostDelete(e, dataPageAllocUnits))
                return false;
            return true;
        });

        return excludeSystem
            ? FilterSystemTransactions(filtered, true)
            : filtered.ToList();
    }

    /// <summary>
    /// A ghost-marked delete counts as a non-clustered index delete only when its unit received no
    /// heap or clustered DML in the same list. A ghost delete on dbo.Orders.IX_Customer is dropped,
    /// while one on dbo.Orders.PK_Orders after a clustered insert there is kept. Rows with no unit
    /// name are kept.
    /// </summary>
    private static bool IsNonClusteredIndexGhostDelete(LogEntry e, HashSet<string> dataPageAllocUnits)
    {
        if (e.Operation != "LOP_DELETE_ROWS")
            return false;
        if (!string.Equals(e.Context, "LCX_MARK_AS_GHOST", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrWhiteSpace(e.AllocUnitName))
            return false;
        return !dataPageAllocUnits.Contains(e.AllocUnitName);
    }

    /// <summary>
    /// Read-time drop decision. Long sustained-workload transaction logs need
    /// to drop known-noise rows on arrival so the working set stays
    /// proportional to "interesting" rows, not raw log volume.
    /// </summary>
    private static bool ShouldDropDuringRead(LogEntry e)
        => e.IsNoiseDml && !e.IsDdlMetadataRow;

    /// <summary>
    /// Keeps row-level operations tagged with a user-data or metadata context when the context
    /// is recorded. Rows with no context stay visible. Row operations in any other context are
    /// removed here.
    /// </summary>
    private static void AppendUserRowContextFilter(
        System.Text.StringBuilder sb,
        string operationColumn,
        string contextColumn)
    {
        // Writes one AND clause, so it must follow a WHERE. Column names come in as arguments, so
        // the same clause fits both the plain fn_dblog columns and the d.-prefixed dump columns.
        // NULLIF(LTRIM(RTRIM(...))) makes an all-blank context count as missing. Operations other
        // than the four row operations pass whatever their context.
        sb.AppendLine($" AND (\r\n" +
            $"            {operationColumn} NOT IN ('LOP_INSERT_ROWS','LOP_DELETE_ROWS','LOP_MODIFY_ROW','LOP_MODIFY_COLUMNS')\r\n" +
            $"            OR NULLIF(LTRIM(RTRIM({contextColumn})), '') IS NULL\r\n" +
            $"            OR {contextColumn} IN (\r\n" +
            $"                'LCX_HEAP','LCX_CLUSTERED','LCX_MARK_AS_GHOST',\r\n" +
            $"                'LCX_SCHEMA_VERSION','LCX_SYSTEM_TABLE','LCX_METADATA')\r\n        )");
    }
}
