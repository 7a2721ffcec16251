/*
 * Builds T-SQL recovery scripts from decoded transaction log entries: undo or redo of one
 * transaction, undo of a table back to a point in time, and undo of several transactions in one
 * script. The transaction-level methods filter entries to recoverable DML and put them in order.
 * They fetch column metadata through TransactionLogService, cached per schema and table, and ask
 * DataChangeService to fetch and decode each entry. The static row generators then turn the
 * decoded before and after values into SQL. Each row script loses its header and is indented into
 * one BEGIN TRY transaction. When nothing can be decoded, a script made of explanatory comments
 * takes the place of SQL.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using PridaNix.Models;

namespace PridaNix.Services;

public class RecoveryService
{
    /// <summary>
    /// Connection string given to every DataChangeService and TransactionLogService that the
    /// generators create. The class keeps no other state, so separate calls share no caches.
    /// </summary>
    private readonly string _connectionString;

    public RecoveryService(string connectionString) => _connectionString = connectionString;

    /// <summary>Generate UNDO script for a transaction — walks all its log entries</summary>
    public async Task<RecoveryScript> GenerateUndoScriptAsync(
        string databaseName, TransactionInfo transaction, CancellationToken ct = default)
    {
        // The whole script is built in one buffer: a comment header, a USE batch, and then either
        // a guidance block or a TRY/CATCH transaction holding one undo block per entry.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine($"-- UNDO Script for Transaction {transaction.TransactionId}");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Login: {transaction.LoginName}");
        sb.AppendLine($"-- Tables: {string.Join(", ", transaction.AffectedTables)}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();
        // The database name is bracket-quoted with ] doubled, so a]b becomes [a]]b]. GO ends the
        // USE batch before the transaction starts.
        sb.AppendLine($"USE [{EscapeBrackets(databaseName)}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        // affectedRows counts entries whose row script was appended, including row scripts that
        // hold only explanatory comments. failedRows counts entries skipped for missing columns or
        // that threw during fetch, decode or generation.
        int affectedRows = 0;
        int failedRows = 0;

        // Only recoverable DML is undone, newest row first. Descending RowId replays the
        // transaction backwards: if row 1 inserts a record and row 2 updates it, the update is
        // reversed before the insert is deleted.
        var entriesToProcess = transaction.Entries
            .Where(e => e.IsRecoverableDml)
            .OrderByDescending(e => e.RowId)
            .ToList();

        // DDL is tested before the empty and dropped-table checks, so a DDL transaction gets the
        // DDL guidance even when it also carries DML rows, and AffectedRows is reported as 0.
        if (DdlTransactionNames.IsDdlName(transaction.TransactionName))
        {
            AppendDdlUndoGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Undo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"DDL transaction {transaction.TransactionId} — manual guidance only"
            };
        }

        // Reached when no entry passes IsRecoverableDml, for example a transaction holding only
        // BEGIN and COMMIT records. A script of comments plus a PRINT is returned in place of an
        // empty transaction.
        if (entriesToProcess.Count == 0)
        {
            AppendNoRecoverableDmlGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Undo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"No recoverable DML in transaction {transaction.TransactionId}"
            };
        }

        // All DML rows are from a dropped table — we cannot generate reliable DML SQL
        // without the table schema; just explain.
        if (entriesToProcess.All(e => e.IsDroppedTable))
        {
            AppendDroppedTableGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Undo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"Dropped-table transaction {transaction.TransactionId} — schema required"
            };
        }

        // From here on, every statement runs inside one explicit transaction. A runtime error in
        // any row statement jumps to the CATCH block and rolls back every earlier row in the
        // script.
        sb.AppendLine("BEGIN TRANSACTION;");
        sb.AppendLine("BEGIN TRY");
        sb.AppendLine();

        var dataSvc = new DataChangeService(_connectionString);
        var logSvc = new TransactionLogService(_connectionString);
        // Column lists are keyed case-insensitively by schema.table, so a transaction that touches
        // dbo.Orders fifty times queries the schema once. A cached empty list also makes every
        // later entry for that table fail fast.
        var columnCache = new Dictionary<string, List<TableColumnInfo>>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entriesToProcess)
        {
            // Checked outside the try block, so a cancellation seen here escapes the method
            // instead of being counted as a failed row.
            ct.ThrowIfCancellationRequested();

            // The comment header uses the raw SchemaName, which may be blank. The SQL itself uses
            // EffectiveSchema.
            sb.AppendLine($"    -- Undo {entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}] (LSN: {entry.CurrentLsn})");
            try
            {
                var schema = EffectiveSchema(entry);
                // The key is built from the defaulted schema, so entries with a blank schema and
                // entries with dbo share one cache slot.
                var cacheKey = $"{schema}.{entry.TableName}";
                if (!columnCache.TryGetValue(cacheKey, out var columns))
                {
                    // Dropped-table entries get an empty list without a database call. The
                    // columns.Count check below then turns each of them into a single failed-row
                    // comment.
                    columns = entry.IsDroppedTable
                        ? new List<TableColumnInfo>()
                        : await logSvc.GetTableColumnsAsync(databaseName, schema, entry.TableName);
                    columnCache[cacheKey] = columns;
                }

                // No columns → table was dropped since the log was captured. We cannot
                // generate valid SQL for it, so emit a brief comment rather than dozens
                // of per-row decode errors.
                if (columns.Count == 0)
                {
                    failedRows++;
                    sb.AppendLine($"    -- Cannot undo: table [{schema}].[{entry.TableName}] was not found (dropped or renamed).");
                    continue;
                }

                // Fetches the raw log detail for this LSN and decodes it into before and after
                // values. The full, unfiltered entry list of the transaction is passed, so the
                // decoder also sees records that the recoverable-DML filter dropped.
                var detail = await dataSvc.GetEntryDetailAsync(databaseName, entry.CurrentLsn, entry.SourceFilePath, ct);
                var (change, _) = await dataSvc.DecodeEntryAsync(databaseName, entry, detail, transaction.Entries, ct);
                // The row generator returns a standalone script with its own banner and USE/GO.
                // AppendIndentedBody keeps only the statement part.
                var rowSql = GenerateRowUndoScript(databaseName, entry, change, columns);

                AppendIndentedBody(sb, rowSql);
                affectedRows++;
            }
            catch (Exception ex)
            {
                // A fetch, decode or generation error becomes a comment in the script, so one bad
                // entry does not stop the remaining entries from being written.
                failedRows++;
                sb.AppendLine($"    -- (failed to decode: {ex.Message})");
            }
            sb.AppendLine();
        }

        // COMMIT is the last statement of the TRY block. The PRINT counts are fixed when the
        // script is generated and describe decoded entries, not rows touched when the script runs.
        sb.AppendLine("    COMMIT TRANSACTION;");
        sb.AppendLine(failedRows > 0
            ? $"    PRINT 'Undo complete. {affectedRows} operation(s) reversed, {failedRows} failed to decode.';"
            : $"    PRINT 'Undo complete. {affectedRows} operation(s) reversed.';");
        sb.AppendLine("END TRY");
        sb.AppendLine("BEGIN CATCH");
        sb.AppendLine("    ROLLBACK TRANSACTION;");
        sb.AppendLine("    PRINT 'Error: ' + ERROR_MESSAGE();");
        sb.AppendLine("END CATCH");

        return new RecoveryScript
        {
            TransactionId = transaction.TransactionId,
            TableName = string.Join(", ", transaction.AffectedTables),
            Type = RecoveryType.Undo,
            SqlScript = sb.ToString(),
            AffectedRows = affectedRows,
            Description = $"Undo transaction {transaction.TransactionId} ({affectedRows} operations)"
        };
    }

    /// <summary>DDL transactions cannot be row-decoded from the log. Emit helpful guidance.</summary>
    private static void AppendDdlUndoGuidance(StringBuilder sb, TransactionInfo transaction)
    {
        // Also used by the redo generator, so redo of a DDL transaction prints this same
        // undo-oriented guidance. Every line except the final PRINT is a comment, so running it
        // changes no data.
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine($"-- ⚠  DDL TRANSACTION: {transaction.TransactionName}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine("-- DDL operations cannot be automatically reversed from the transaction log.");
        sb.AppendLine("-- SQL Server records DDL in internal system catalog pages that are not");
        sb.AppendLine("-- decodable as row-level operations.");
        sb.AppendLine("--");
        sb.AppendLine("-- To identify the object affected at this time, run:");
        sb.AppendLine("--");
        sb.AppendLine("--   SELECT name, SCHEMA_NAME(schema_id) AS [schema], type_desc, create_date");
        sb.AppendLine("--   FROM sys.objects");
        // The suggested query looks for objects created in a two-second window starting at
        // BeginTime. For a begin time of 10:15:30, the window runs from 10:15:30 to 10:15:32.
        sb.AppendLine($"--   WHERE create_date BETWEEN '{transaction.BeginTime:yyyy-MM-ddTHH:mm:ss}'");
        sb.AppendLine($"--                        AND   '{transaction.BeginTime.AddSeconds(2):yyyy-MM-ddTHH:mm:ss}'");
        sb.AppendLine("--     AND type IN ('U','P','V','FN','IF','TF','TR');");
        sb.AppendLine("--");
        // The advice is picked by the prefix of the transaction name, compared case-insensitively.
        // A name that starts with none of CREATE, DROP or TRUNCATE gets the generic ALTER advice.
        if (transaction.TransactionName.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine("-- To UNDO this CREATE, execute:  DROP TABLE [schema].[tableName]");
            sb.AppendLine("--                           OR:  DROP PROCEDURE / VIEW / FUNCTION [schema].[name]");
        }
        else if (transaction.TransactionName.StartsWith("DROP", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine("-- The object was permanently dropped. Recovery requires restoring from backup.");
        }
        else if (transaction.TransactionName.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine("-- Truncated data cannot be recovered from the log. Restore from backup.");
        }
        else
        {
            sb.AppendLine("-- Manually revert the schema change using ALTER TABLE / ALTER PROCEDURE etc.");
        }
        sb.AppendLine("--");
        sb.AppendLine("PRINT 'DDL transaction — no row-level operations to reverse. See comments above.';");
    }

    private static void AppendNoRecoverableDmlGuidance(StringBuilder sb, TransactionInfo transaction)
    {
        // Reports EntryCount and TotalDmlOps so the user can see whether DML was counted even
        // though no entry passed IsRecoverableDml.
        sb.AppendLine("-- No row-level INSERT / UPDATE / DELETE was found in this transaction.");
        sb.AppendLine($"-- Transaction name: {transaction.TransactionName}");
        sb.AppendLine($"-- Entries loaded: {transaction.EntryCount}  (DML ops counted: {transaction.TotalDmlOps})");
        sb.AppendLine("--");
        sb.AppendLine("-- Undo/Redo only generates SQL for user row changes. BEGIN/COMMIT, cache");
        sb.AppendLine("-- invalidation, and GhostCleanup records cannot be reversed as DML.");
        sb.AppendLine("-- Pick a transaction on the Transactions tab that shows INS / UPD / DEL > 0.");
        sb.AppendLine("PRINT 'No recoverable DML in this transaction.';");
    }

    private static void AppendDroppedTableGuidance(StringBuilder sb, TransactionInfo transaction)
    {
        // Used only when every recoverable entry is flagged IsDroppedTable. A mix of dropped and
        // live entries goes through the normal loop, where the dropped ones become per-table
        // failure comments.
        sb.AppendLine("-- This transaction changed a table that no longer exists.");
        sb.AppendLine("-- SQL Server logged the rows as 'Unknown Alloc Unit' after DROP TABLE.");
        sb.AppendLine("-- Row-level undo/redo needs the live table schema (column names and types).");
        sb.AppendLine("--");
        sb.AppendLine("-- Restore the table from backup, then generate this script again.");
        sb.AppendLine($"-- Transaction: {transaction.TransactionId}  {transaction.TransactionName}");
        sb.AppendLine("PRINT 'Dropped table — restore the table before generating undo/redo SQL.';");
    }

    /// <summary>
    /// Falls back to dbo when the entry's schema is null, empty or whitespace. Both the SQL text
    /// and the column lookups use this value, so they agree.
    /// </summary>
    private static string EffectiveSchema(LogEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.SchemaName))
            return entry.SchemaName;
        return "dbo";
    }

    private static void AppendIndentedBody(StringBuilder sb, string rowSql)
    {
        // Row scripts begin with a comment banner, USE and GO. Every line up to and including the
        // first line that is just GO (trimmed, case-insensitive) is dropped, blank lines are
        // dropped, and the rest is indented four spaces to sit inside TRY. A row script with no GO
        // line contributes nothing.
        var lines = rowSql.Replace("\r\n", "\n").Split('\n');
        var started = false;
        foreach (var line in lines)
        {
            if (!started)
            {
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                    started = true;
                continue;
            }
            if (string.IsNullOrWhiteSpace(line)) continue;
            sb.AppendLine("    " + line);
        }
    }

    /// <summary>Generate REDO script for a transaction — walks all its log entries in forward order</summary>
    public async Task<RecoveryScript> GenerateRedoScriptAsync(
        string databaseName, TransactionInfo transaction, CancellationToken ct = default)
    {
        // Follows GenerateUndoScriptAsync step for step, but replays entries in ascending RowId
        // order and calls GenerateRowRedoScript. The header leaves out the list of affected
        // tables.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine($"-- REDO Script for Transaction {transaction.TransactionId}");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Login: {transaction.LoginName}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();
        sb.AppendLine($"USE [{EscapeBrackets(databaseName)}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        // DDL is checked first, as in undo, and the DDL undo guidance text is reused unchanged.
        if (DdlTransactionNames.IsDdlName(transaction.TransactionName))
        {
            AppendDdlUndoGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Redo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"DDL transaction {transaction.TransactionId} — manual guidance only"
            };
        }

        int affectedRows = 0;
        int failedRows = 0;

        // Ascending RowId reapplies the changes in their original order. An insert at row 1 is
        // redone before an update of that same record at row 2.
        var entriesToProcess = transaction.Entries
            .Where(e => e.IsRecoverableDml)
            .OrderBy(e => e.RowId)
            .ToList();

        if (entriesToProcess.Count == 0)
        {
            AppendNoRecoverableDmlGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Redo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"No recoverable DML in transaction {transaction.TransactionId}"
            };
        }

        if (entriesToProcess.All(e => e.IsDroppedTable))
        {
            AppendDroppedTableGuidance(sb, transaction);
            return new RecoveryScript
            {
                TransactionId = transaction.TransactionId,
                TableName = string.Join(", ", transaction.AffectedTables),
                Type = RecoveryType.Redo,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"Dropped-table transaction {transaction.TransactionId} — schema required"
            };
        }

        sb.AppendLine("BEGIN TRANSACTION;");
        sb.AppendLine("BEGIN TRY");
        sb.AppendLine();

        var dataSvc = new DataChangeService(_connectionString);
        var logSvc = new TransactionLogService(_connectionString);
        // Same per-call cache as undo: one column query per schema.table, with empty lists cached
        // for missing or dropped tables.
        var columnCache = new Dictionary<string, List<TableColumnInfo>>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entriesToProcess)
        {
            ct.ThrowIfCancellationRequested();

            sb.AppendLine($"    -- Redo {entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}] (LSN: {entry.CurrentLsn})");
            try
            {
                var schema = EffectiveSchema(entry);
                var cacheKey = $"{schema}.{entry.TableName}";
                if (!columnCache.TryGetValue(cacheKey, out var columns))
                {
                    columns = entry.IsDroppedTable
                        ? new List<TableColumnInfo>()
                        : await logSvc.GetTableColumnsAsync(databaseName, schema, entry.TableName);
                    columnCache[cacheKey] = columns;
                }

                if (columns.Count == 0)
                {
                    failedRows++;
                    sb.AppendLine($"    -- Cannot redo: table [{schema}].[{entry.TableName}] was not found (dropped or renamed).");
                    continue;
                }

                var detail = await dataSvc.GetEntryDetailAsync(databaseName, entry.CurrentLsn, entry.SourceFilePath, ct);
                // As in undo, the whole entry list of the transaction is given to the decoder.
                var (change, _) = await dataSvc.DecodeEntryAsync(databaseName, entry, detail, transaction.Entries, ct);
                var rowSql = GenerateRowRedoScript(databaseName, entry, change, columns);

                AppendIndentedBody(sb, rowSql);
                affectedRows++;
            }
            catch (Exception ex)
            {
                failedRows++;
                sb.AppendLine($"    -- (failed to decode: {ex.Message})");
            }
            sb.AppendLine();
        }

        // The PRINT says replayed, but the count is of entries that received a row script at
        // generation time.
        sb.AppendLine("    COMMIT TRANSACTION;");
        sb.AppendLine(failedRows > 0
            ? $"    PRINT 'Redo complete. {affectedRows} operation(s) replayed, {failedRows} failed to decode.';"
            : $"    PRINT 'Redo complete. {affectedRows} operation(s) replayed.';");
        sb.AppendLine("END TRY");
        sb.AppendLine("BEGIN CATCH");
        sb.AppendLine("    ROLLBACK TRANSACTION;");
        sb.AppendLine("    PRINT 'Error: ' + ERROR_MESSAGE();");
        sb.AppendLine("END CATCH");

        return new RecoveryScript
        {
            TransactionId = transaction.TransactionId,
            TableName = string.Join(", ", transaction.AffectedTables),
            Type = RecoveryType.Redo,
            SqlScript = sb.ToString(),
            AffectedRows = affectedRows,
            Description = $"Redo transaction {transaction.TransactionId} ({affectedRows} operations)"
        };
    }

    /// <summary>Point-in-time recovery — undo all transactions after a timestamp</summary>
    public async Task<RecoveryScript> GeneratePointInTimeScriptAsync(
        string databaseName, string tableName, DateTime targetTime,
        List<TransactionInfo> transactions, CancellationToken ct = default)
    {
        // Undoes, newest first, every committed transaction after targetTime that touched the
        // filtered table, and limits each one to that table's entries. Guard clauses return
        // comment-only scripts for a dropped-table placeholder, a missing table, or nothing to
        // undo.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine("-- Point-in-Time Recovery Script");
        sb.AppendLine($"-- Table: {tableName}");
        sb.AppendLine($"-- Target Time: {targetTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();
        sb.AppendLine($"USE [{EscapeBrackets(databaseName)}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        // A tableName that is the dropped-table placeholder is rejected before any schema lookup.
        if (LogEntry.IsDroppedTablePlaceholder(tableName))
        {
            sb.AppendLine("-- Point-in-time recovery cannot run against a dropped table.");
            sb.AppendLine("-- Restore the table from backup first, then generate this script again.");
            sb.AppendLine("-- To reverse one INSERT/UPDATE/DELETE, use Recovery → Transaction → Undo.");
            return new RecoveryScript
            {
                TransactionId = $"PIT-{targetTime:yyyyMMddHHmmss}",
                TableName = tableName,
                Type = RecoveryType.PointInTime,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = "Dropped table cannot be restored with point-in-time undo"
            };
        }

        // If the filtered table no longer exists, point-in-time undo cannot work.
        // Say so plainly instead of emitting a failed row for every entry.
        var pitTable = ParseTableFilter(tableName);
        // A filter with no schema part is looked up under dbo: 'Orders' probes dbo.Orders, while
        // 'sales.Orders' probes sales.Orders. An empty column list means the table is absent.
        var schemaForLookup = string.IsNullOrEmpty(pitTable.Schema) ? "dbo" : pitTable.Schema;
        var schemaProbe = new TransactionLogService(_connectionString);
        var pitColumns = await schemaProbe.GetTableColumnsAsync(databaseName, schemaForLookup, pitTable.Name, ct);
        if (pitColumns.Count == 0)
        {
            sb.AppendLine($"-- Table [{schemaForLookup}].[{pitTable.Name}] was not found in {databaseName}.");
            sb.AppendLine("-- Point-in-time recovery needs a live table. Restore it from backup first.");
            sb.AppendLine("-- To reverse one INSERT/UPDATE/DELETE, use Recovery → Transaction → Undo.");

            return new RecoveryScript
            {
                TransactionId = $"PIT-{targetTime:yyyyMMddHHmmss}",
                TableName = tableName,
                Type = RecoveryType.PointInTime,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"Table [{tableName}] not found"
            };
        }

        // A transaction qualifies when it is committed, its effective time (EndTime when set, else
        // BeginTime) is strictly later than targetTime, and it touched the table by AffectedTables
        // name or by a recoverable entry. With a target of 10:00 and transactions ending at 09:59,
        // 10:05 and 10:20, the last two are kept and ordered 10:20 then 10:05, so later work is
        // reversed first.
        var undoTransactions = transactions
            .Where(t => t.Status == TransactionStatus.Committed &&
                        (t.EndTime > DateTime.MinValue ? t.EndTime : t.BeginTime) > targetTime &&
                        (t.AffectedTables.Any(at => TableNameMatches(at, "", pitTable.Schema, pitTable.Name)) ||
                         t.Entries.Any(e => e.IsRecoverableDml && TableNameMatches(e.TableName, e.SchemaName, pitTable.Schema, pitTable.Name))))
            .OrderByDescending(t => t.EndTime > DateTime.MinValue ? t.EndTime : t.BeginTime)
            .ToList();

        // No committed transaction after the target touched the table, so only an explanatory
        // comment script is returned, with AffectedRows 0.
        if (undoTransactions.Count == 0)
        {
            sb.AppendLine($"-- Nothing to undo: no committed DML on [{tableName}] after {targetTime:yyyy-MM-dd HH:mm:ss}.");
            sb.AppendLine("-- Point-in-time restore only reverts work that happened AFTER the target time.");
            sb.AppendLine("-- To reverse a specific INSERT/UPDATE/DELETE, open Recovery → Transaction,");
            sb.AppendLine("-- pick that transaction, and click Undo (Rollback).");
            return new RecoveryScript
            {
                TransactionId = $"PIT-{targetTime:yyyyMMddHHmmss}",
                TableName = tableName,
                Type = RecoveryType.PointInTime,
                SqlScript = sb.ToString(),
                AffectedRows = 0,
                Description = $"No transactions to revert for [{tableName}] after {targetTime:yyyy-MM-dd HH:mm:ss}"
            };
        }

        sb.AppendLine("BEGIN TRANSACTION;");
        sb.AppendLine("BEGIN TRY");
        sb.AppendLine();

        // Entries from every supplied transaction, not just the ones being reverted, are passed to
        // the decoder for each entry.
        var allEntries = transactions.SelectMany(t => t.Entries).ToList();

        var dataSvc = new DataChangeService(_connectionString);
        var logSvc = new TransactionLogService(_connectionString);
        var columnCache = new Dictionary<string, List<TableColumnInfo>>(StringComparer.OrdinalIgnoreCase);

        int affectedRows = 0;
        int failedRows = 0;
        // The outer loop walks transactions newest first, and the inner loop walks each
        // transaction's matching entries in descending RowId. Together they give a fully reversed
        // order for the table.
        foreach (var tx in undoTransactions)
        {
            ct.ThrowIfCancellationRequested();
            var endTime = tx.EndTime > DateTime.MinValue ? tx.EndTime : tx.BeginTime;
            sb.AppendLine($"    -- Reverting transaction {tx.TransactionId} ({endTime:HH:mm:ss})");

            // Only entries for the filtered table are undone. Other tables changed by the same
            // transaction are left as they are.
            var entriesInTable = tx.Entries
                .Where(e => e.IsRecoverableDml && TableNameMatches(e.TableName, e.SchemaName, pitTable.Schema, pitTable.Name))
                .OrderByDescending(e => e.RowId)
                .ToList();

            foreach (var entry in entriesInTable)
            {
                ct.ThrowIfCancellationRequested();

                sb.AppendLine($"    -- Undo {entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}] (LSN: {entry.CurrentLsn})");
                try
                {
                    var schema = EffectiveSchema(entry);
                    var cacheKey = $"{schema}.{entry.TableName}";
                    if (!columnCache.TryGetValue(cacheKey, out var columns))
                    {
                        // Unlike the single-transaction generators, there is no IsDroppedTable
                        // shortcut here, so every new schema.table key triggers a column query.
                        columns = await logSvc.GetTableColumnsAsync(databaseName, schema, entry.TableName);
                        columnCache[cacheKey] = columns;
                    }
                    if (columns.Count == 0)
                    {
                        failedRows++;
                        sb.AppendLine($"    -- Cannot undo: table [{schema}].[{entry.TableName}] was not found.");
                        continue;
                    }

                    var detail = await dataSvc.GetEntryDetailAsync(databaseName, entry.CurrentLsn, entry.SourceFilePath, ct);
                    var (change, _) = await dataSvc.DecodeEntryAsync(databaseName, entry, detail, allEntries, ct);
                    var rowSql = GenerateRowUndoScript(databaseName, entry, change, columns);

                    AppendIndentedBody(sb, rowSql);
                    affectedRows++;
                }
                catch (Exception ex)
                {
                    failedRows++;
                    sb.AppendLine($"    -- (failed to decode: {ex.Message})");
                }
                sb.AppendLine();
            }
        }

        // The totals are written as comments inside the TRY block. Failed entries are reported
        // only here, not in the PRINT below.
        sb.AppendLine($"    -- Total transactions to revert: {undoTransactions.Count}");
        sb.AppendLine($"    -- Total operations to undo: {affectedRows}" +
            (failedRows > 0 ? $" ({failedRows} failed to decode)" : ""));
        sb.AppendLine();
        sb.AppendLine("    COMMIT TRANSACTION;");
        sb.AppendLine($"    PRINT 'Point-in-time recovery complete. Table [{EscapeBrackets(tableName)}] restored to {targetTime:yyyy-MM-dd HH:mm:ss}';");
        sb.AppendLine("END TRY");
        sb.AppendLine("BEGIN CATCH");
        sb.AppendLine("    ROLLBACK TRANSACTION;");
        sb.AppendLine("    PRINT 'Error: ' + ERROR_MESSAGE();");
        sb.AppendLine("END CATCH");

        // The id is PIT- followed by the target time formatted as yyyyMMddHHmmss, the same value
        // that every early return uses.
        return new RecoveryScript
        {
            TransactionId = $"PIT-{targetTime:yyyyMMddHHmmss}",
            TableName = tableName,
            Type = RecoveryType.PointInTime,
            SqlScript = sb.ToString(),
            AffectedRows = affectedRows,
            Description = $"Restore [{tableName}] to {targetTime:yyyy-MM-dd HH:mm:ss} ({undoTransactions.Count} transactions, {affectedRows} operations)"
        };
    }

    /// <summary>Generate isolation undo — undo multiple isolated transactions</summary>
    public async Task<RecoveryScript> GenerateIsolationUndoScriptAsync(
        string databaseName, List<TransactionInfo> isolatedTransactions, CancellationToken ct = default)
    {
        // Concatenates one full undo script per transaction, newest BeginTime first. Each embedded
        // script keeps its own header, USE batch and TRY/CATCH transaction, so each transaction
        // commits or rolls back on its own.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine($"-- ISOLATION UNDO Script — {isolatedTransactions.Count} transaction(s)");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();

        int totalOps = 0;
        foreach (var tx in isolatedTransactions.OrderByDescending(t => t.BeginTime))
        {
            ct.ThrowIfCancellationRequested();

            // Calls run one after another and share nothing, so each transaction builds its own
            // services and column cache.
            var undoScript = await GenerateUndoScriptAsync(databaseName, tx, ct);
            sb.AppendLine(undoScript.SqlScript.TrimEnd());
            // GO after each embedded script ends its batch before the next script's USE and BEGIN
            // TRANSACTION. Guidance-only scripts are separated the same way.
            sb.AppendLine("GO");
            sb.AppendLine();
            // totalOps sums the per-transaction AffectedRows, which are 0 for DDL, dropped-table
            // and no-DML transactions.
            totalOps += undoScript.AffectedRows;
        }

        sb.AppendLine($"-- Total: {totalOps} operation(s) across {isolatedTransactions.Count} transaction(s).");

        // TransactionId is ISO- plus the count, e.g. ISO-3. The table list is the union of
        // affected table names, made distinct with the default case-sensitive comparison.
        return new RecoveryScript
        {
            TransactionId = $"ISO-{isolatedTransactions.Count}",
            TableName = string.Join(", ", isolatedTransactions.SelectMany(t => t.AffectedTables).Distinct()),
            Type = RecoveryType.Undo,
            SqlScript = sb.ToString(),
            AffectedRows = totalOps,
            Description = $"Isolation undo for {isolatedTransactions.Count} transaction(s), {totalOps} operations"
        };
    }

    private static (string Schema, string Name) ParseTableFilter(string filter)
    {
        // Splits on the first dot only when there is text on both sides: 'sales.Orders' gives
        // (sales, Orders) and 'a.b.c' gives (a, b.c). 'Orders', '.Orders' and 'Orders.' keep the
        // whole string as the name with an empty schema. Null or blank input gives two empty
        // strings.
        var trimmed = (filter ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return ("", "");

        var dot = trimmed.IndexOf('.');
        if (dot > 0 && dot < trimmed.Length - 1)
            return (trimmed[..dot], trimmed[(dot + 1)..]);

        return ("", trimmed);
    }

    private static bool TableNameMatches(string entryTable, string entrySchema, string filterSchema, string filterTable)
    {
        // An empty filter table matches everything. Names compare case-insensitively, and schema
        // is checked only when both filter and entry have one. So 'Orders' matches sales.Orders,
        // and an entry with a blank schema matches any filter schema.
        if (string.IsNullOrEmpty(filterTable)) return true;
        if (!entryTable.Equals(filterTable, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(filterSchema) && !string.IsNullOrEmpty(entrySchema) &&
            !entrySchema.Equals(filterSchema, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>Generate undo SQL for a specific entry</summary>
    public static string GenerateRowUndoScript(string databaseName, LogEntry entry, RowChange change, List<TableColumnInfo> columns)
    {
        // Produces a standalone script for one decoded entry: banner, USE/GO, then one statement
        // that reverses the operation. An insert becomes a DELETE, a delete becomes an INSERT of
        // the before image, and a modify becomes an UPDATE back to the before values. When values
        // cannot be decoded, comments and raw values are written instead of a runnable statement.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine("-- UNDO Script — Row-Level");
        sb.AppendLine($"-- Operation: {entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}]");
        sb.AppendLine($"-- LSN: {entry.CurrentLsn}");
        sb.AppendLine($"-- Transaction: {entry.TransactionId}");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();
        sb.AppendLine($"USE [{EscapeBrackets(databaseName)}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        // Identifiers are escaped once here and placed inside brackets below.
        var schema = EscapeBrackets(EffectiveSchema(entry));
        var table = EscapeBrackets(entry.TableName);
        // AppendWhereNote treats this list as primary key, unique key or identity columns, or as
        // empty.
        var keyCols = DataChangeService.ResolveKeyColumns(columns);
        // ToDictionary throws if two columns differ only by case, because the map is
        // case-insensitive.
        var colMap = columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

        switch (entry.Operation)
        {
            case "LOP_INSERT_ROWS":
                // Undo an INSERT by deleting the inserted rows
                sb.AppendLine($"DELETE FROM [{schema}].[{table}]");
                // The after image of the inserted row identifies the row to delete. With no usable
                // value, the WHERE line holds only a comment, and the statement must be completed
                // by hand.
                if (HasUsableValues(change.AfterValues))
                {
                    sb.Append("WHERE ");
                    sb.AppendLine(BuildWhereClause(keyCols, change.AfterValues, colMap));
                    AppendWhereNote(sb, keyCols);
                }
                else
                {
                    sb.AppendLine("WHERE -- TODO: specify primary key condition");
                    AppendDecodedValues(sb, "-- Inserted values", change.AfterValues);
                }
                sb.AppendLine(";");
                break;

            case "LOP_DELETE_ROWS":
                // Undo a DELETE by re-inserting the deleted rows
                AppendLookupStatus(sb, change);
                // The before image is re-inserted in schema column order. Marker keys such as
                // [LookupStatus] are dropped by OrderColumns.
                if (HasUsableValues(change.BeforeValues))
                {
                    var orderedCols = OrderColumns(change.BeforeValues.Keys, columns);
                    if (orderedCols.Count > 0)
                        AppendInsert(sb, schema, table, orderedCols, change.BeforeValues, colMap, columns);
                    else
                    {
                        sb.AppendLine($"-- INSERT INTO [{schema}].[{table}] (<columns>) VALUES (<values>);");
                        AppendDecodedValues(sb, "-- Deleted values (raw)", change.BeforeValues);
                    }
                }
                else
                {
                    sb.AppendLine($"-- INSERT INTO [{schema}].[{table}] (<columns>) VALUES (<values>);");
                    sb.AppendLine("-- No decoded deleted-row values were available for this LSN.");
                    sb.AppendLine("-- Re-read the log so row images can be loaded, then select the row again.");
                    AppendDecodedValues(sb, "-- Diagnostics", change.BeforeValues);
                }
                break;

            case "LOP_MODIFY_ROW":
            case "LOP_MODIFY_COLUMNS":
                // Undo an UPDATE by setting columns back to old values
                AppendLookupStatus(sb, change);
                // Columns to reset start as the settable columns whose before and after text
                // differ. If there are none, every decoded before column is tried. The list is
                // then narrowed to columns that have a settable before value and truly differ, so
                // a column whose after value is missing is never reset.
                var modUndo = SettableColumns(ComputeModifiedColumns(change.BeforeValues, change.AfterValues, columns), columns);
                if (modUndo.Count == 0)
                    modUndo = SettableColumns(OrderColumns(change.BeforeValues.Keys, columns), columns);

                modUndo = modUndo.Where(c => HasSettableValue(change.BeforeValues, c) && ValuesDiffer(change.BeforeValues, change.AfterValues, c)).ToList();
                // Example: Price changed from 10 to 12 with key Id = 5 yields SET [Price] = 10
                // WHERE [Id] = 5. If nothing survives the filter, or neither image has a usable
                // value, only the raw values are written, as comments.
                if (modUndo.Count == 0 || (!HasUsableValues(change.BeforeValues) && !HasUsableValues(change.AfterValues)))
                {
                    sb.AppendLine($"-- UPDATE [{schema}].[{table}] was not emitted: modified columns could not be decoded.");
                    AppendDecodedValues(sb, "-- Before values (raw)", change.BeforeValues);
                    AppendDecodedValues(sb, "-- After values (raw)", change.AfterValues);
                    break;
                }

                sb.AppendLine($"UPDATE [{schema}].[{table}]");
                sb.AppendLine("SET");
                for (int i = 0; i < modUndo.Count; i++)
                {
                    var comma = i < modUndo.Count - 1 ? "," : "";
                    sb.AppendLine($"    [{EscapeBrackets(modUndo[i])}] = {FormatSqlValue(change.BeforeValues[modUndo[i]], colMap.GetValueOrDefault(modUndo[i]))}{comma}");
                }
                // The WHERE prefers the after image, which holds the row's current, post-update
                // values. modUndo is passed as the exclusion set, so the columns being reset are
                // left out of a non-key fallback WHERE.
                if (HasUsableValues(change.AfterValues))
                {
                    sb.Append("WHERE ");
                    sb.AppendLine(BuildWhereClause(keyCols, change.AfterValues, colMap, modUndo));
                    AppendWhereNote(sb, keyCols, "post-update");
                }
                else if (HasUsableValues(change.BeforeValues))
                {
                    // With no usable after image, the before image supplies the WHERE values
                    // instead.
                    sb.Append("WHERE ");
                    sb.AppendLine(BuildWhereClause(keyCols, change.BeforeValues, colMap, modUndo));
                    AppendWhereNote(sb, keyCols, "pre-update");
                }
                else
                    sb.AppendLine("WHERE -- TODO: specify primary key condition");
                sb.AppendLine(";");
                break;

            default:
                // Any operation name other than the three row operations gets a comment only.
                sb.AppendLine($"-- Operation '{entry.Operation}' cannot be undone at row level.");
                break;
        }

        return sb.ToString();
    }

    /// <summary>Generate redo SQL for a specific entry</summary>
    public static string GenerateRowRedoScript(string databaseName, LogEntry entry, RowChange change, List<TableColumnInfo> columns)
    {
        // Reapplies one decoded entry. An insert becomes an INSERT of the after image, a delete
        // becomes a DELETE matched on the before image, and a modify becomes an UPDATE to the
        // after values matched on pre-update values.
        var sb = new StringBuilder();

        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine("-- REDO Script — Row-Level");
        sb.AppendLine($"-- Operation: {entry.OperationDisplay} on [{entry.SchemaName}].[{entry.TableName}]");
        sb.AppendLine($"-- LSN: {entry.CurrentLsn}");
        sb.AppendLine($"-- Transaction: {entry.TransactionId}");
        sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("-- ═══════════════════════════════════════════════════════");
        sb.AppendLine();
        sb.AppendLine($"USE [{EscapeBrackets(databaseName)}];");
        sb.AppendLine("GO");
        sb.AppendLine();

        var schema = EscapeBrackets(EffectiveSchema(entry));
        var table = EscapeBrackets(entry.TableName);
        var keyCols = DataChangeService.ResolveKeyColumns(columns);
        var colMap = columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

        switch (entry.Operation)
        {
            case "LOP_INSERT_ROWS":
                // Redo an INSERT by re-inserting the rows
                if (change.AfterValues.Count > 0)
                {
                    // Unlike the undo path, any decoded key, even a marker, enters this branch.
                    // OrderColumns then drops marker keys, and an empty result falls back to raw
                    // values written as comments.
                    var orderedCols = OrderColumns(change.AfterValues.Keys, columns);
                    if (orderedCols.Count > 0)
                        AppendInsert(sb, schema, table, orderedCols, change.AfterValues, colMap, columns);
                    else
                    {
                        sb.AppendLine($"-- INSERT INTO [{schema}].[{table}] (<columns>) VALUES (<values>);");
                        AppendDecodedValues(sb, "-- Inserted values (raw)", change.AfterValues);
                    }
                }
                else
                {
                    sb.AppendLine($"-- INSERT INTO [{schema}].[{table}] (<columns>) VALUES (<values>);");
                    sb.AppendLine("-- No decoded values available");
                }
                break;

            case "LOP_DELETE_ROWS":
                // Redo a DELETE by re-deleting the rows
                AppendLookupStatus(sb, change);
                // The DELETE is matched on the before image. The deleted values are also listed as
                // comments after the WHERE and before the closing semicolon.
                sb.AppendLine($"DELETE FROM [{schema}].[{table}]");
                if (HasUsableValues(change.BeforeValues))
                {
                    sb.Append("WHERE ");
                    sb.AppendLine(BuildWhereClause(keyCols, change.BeforeValues, colMap));
                    AppendWhereNote(sb, keyCols);
                    AppendDecodedValues(sb, "-- Deleted values", change.BeforeValues);
                }
                else
                {
                    sb.AppendLine("WHERE -- TODO: specify primary key condition");
                    sb.AppendLine("-- No decoded deleted-row values were available for this LSN.");
                    sb.AppendLine("-- Re-read the log (or open the .ldf/.trn) so row images can be loaded, then select the row again.");
                    AppendDecodedValues(sb, "-- Diagnostics", change.BeforeValues);
                }
                sb.AppendLine(";");
                break;

            case "LOP_MODIFY_ROW":
            case "LOP_MODIFY_COLUMNS":
                // Redo an UPDATE by re-applying the new values (AfterValues)
                AppendLookupStatus(sb, change);
                // Same column selection as undo, but against the after image: modified settable
                // columns, else all decoded after columns. Only columns with a settable after
                // value that differs from before are then kept.
                var modifiedRedo = SettableColumns(ComputeModifiedColumns(change.BeforeValues, change.AfterValues, columns), columns);
                var modRedo = modifiedRedo.Count > 0
                    ? modifiedRedo
                    : SettableColumns(OrderColumns(change.AfterValues.Keys, columns), columns);

                modRedo = modRedo.Where(c => HasSettableValue(change.AfterValues, c) && ValuesDiffer(change.BeforeValues, change.AfterValues, c)).ToList();
                if (modRedo.Count == 0)
                {
                    sb.AppendLine($"-- UPDATE [{schema}].[{table}] was not emitted: modified columns could not be decoded.");
                    AppendDecodedValues(sb, "-- After values (raw)", change.AfterValues);
                    break;
                }

                sb.AppendLine($"UPDATE [{schema}].[{table}]");
                sb.AppendLine("SET");
                for (int i = 0; i < modRedo.Count; i++)
                {
                    var comma = i < modRedo.Count - 1 ? "," : "";
                    sb.AppendLine($"    [{EscapeBrackets(modRedo[i])}] = {FormatSqlValue(change.AfterValues[modRedo[i]], colMap.GetValueOrDefault(modRedo[i]))}{comma}");
                }
                // WHERE from pre-update values
                if (HasUsableValues(change.BeforeValues))
                {
                    sb.Append("WHERE ");
                    // The WHERE uses pre-update values, which the row holds before the redo runs.
                    // It excludes modifiedRedo, the changed columns found before the after-value
                    // filter.
                    sb.AppendLine(BuildWhereClause(keyCols, change.BeforeValues, colMap, modifiedRedo));
                    AppendWhereNote(sb, keyCols, "pre-update");
                }
                else
                    sb.AppendLine("WHERE -- TODO: specify primary key condition");
                sb.AppendLine(";");
                break;

            default:
                sb.AppendLine($"-- Operation '{entry.Operation}' cannot be redone at row level.");
                break;
        }

        return sb.ToString();
    }

    /// <summary>Build a compact single-line SQL statement from a decoded operation.</summary>
    public static string GenerateCompactOperationSql(
        LogEntry entry,
        RowChange change,
        List<TableColumnInfo> columns)
    {
        // Returns one line of SQL for display. Inserts and updates use the after image and deletes
        // use the before image. When nothing can be decoded it returns just the verb and table,
        // and non-DML operations yield an empty string.
        var schema = EscapeBrackets(EffectiveSchema(entry));
        var table = EscapeBrackets(entry.TableName);
        var keyCols = DataChangeService.ResolveKeyColumns(columns);
        var colMap = columns.ToDictionary(c => c.ColumnName, c => c, StringComparer.OrdinalIgnoreCase);

        switch (entry.Operation)
        {
            case "LOP_INSERT_ROWS":
                if (!HasUsableValues(change.AfterValues))
                    return $"Insert into [{schema}].[{table}]";

                var insertCols = OrderColumns(change.AfterValues.Keys, columns);
                if (insertCols.Count == 0)
                    return $"Insert into [{schema}].[{table}]";

                var colList = string.Join(", ", insertCols.Select(c => $"[{EscapeBrackets(c)}]"));
                var valList = string.Join(", ", insertCols.Select(c =>
                    FormatSqlValue(change.AfterValues[c], colMap.GetValueOrDefault(c))));
                // An insert is written as INSERT ... SELECT, e.g. Insert into [dbo].[T] ([Id],
                // [Name]) SELECT 5, N'Ann' for an int Id and an nvarchar Name.
                return $"Insert into [{schema}].[{table}] ({colList}) SELECT {valList}";

            case "LOP_DELETE_ROWS":
                if (!HasUsableValues(change.BeforeValues))
                    return $"Delete from [{schema}].[{table}]";
                // BuildWhereClause falls back from key columns to all decoded columns, so the
                // delete line of a keyless row can list every decoded value.
                var whereDel = BuildWhereClause(keyCols, change.BeforeValues, colMap);
                return string.IsNullOrWhiteSpace(whereDel)
                    ? $"Delete from [{schema}].[{table}]"
                    : $"Delete from [{schema}].[{table}] WHERE {whereDel}";

            case "LOP_MODIFY_ROW":
            case "LOP_MODIFY_COLUMNS":
                var modifiedCols = SettableColumns(ComputeModifiedColumns(change.BeforeValues, change.AfterValues, columns), columns);
                if (modifiedCols.Count == 0)
                    modifiedCols = SettableColumns(OrderColumns(change.AfterValues.Keys, columns), columns);

                // XML, spatial, sql_variant, hierarchyid, binary and legacy text columns are
                // removed from the SET list. Only changed columns with settable after values
                // remain.
                modifiedCols = modifiedCols.Where(c =>
                        HasSettableValue(change.AfterValues, c) &&
                        ValuesDiffer(change.BeforeValues, change.AfterValues, c) &&
                        !IsComplexOrLobColumn(colMap.GetValueOrDefault(c))).ToList();

                // Prefer short typed round-trips (e.g. bit) over long stringified payloads.
                var shortValuesOnly = modifiedCols.Where(c =>
                {
                    var av = change.AfterValues[c]?.ToString() ?? "";
                    return av.Length > 0
                        && av.Length <= 128
                        && !av.Contains('<')
                        && !av.Contains("xmlns", StringComparison.OrdinalIgnoreCase);
                }).ToList();
                // A column counts as short when its after text is 1 to 128 characters with no '<'
                // and no xmlns. Short columns replace the list only when some but not all qualify:
                // Flag = True plus a 300-character Notes keeps just Flag, while an all-short or
                // all-long list is kept whole.
                if (shortValuesOnly.Count > 0 && shortValuesOnly.Count < modifiedCols.Count)
                    modifiedCols = shortValuesOnly;

                if (modifiedCols.Count == 0)
                    return $"Update [{schema}].[{table}]";

                var setClause = string.Join(", ", modifiedCols.Select(c =>
                    $"[{EscapeBrackets(c)}] = {FormatSqlValue(change.AfterValues[c], colMap.GetValueOrDefault(c))}"));

                // Pre-update values locate the row when they are usable, otherwise the after image
                // does. Modified columns are excluded from any non-key fallback.
                var whereValues = HasUsableValues(change.BeforeValues)
                    ? change.BeforeValues
                    : change.AfterValues;
                var whereUpd = BuildWhereClause(
                    keyCols,
                    whereValues,
                    colMap,
                    excludeFromWhere: modifiedCols);
                if (string.IsNullOrWhiteSpace(whereUpd) || whereUpd.StartsWith("--", StringComparison.Ordinal))
                    return $"Update [{schema}].[{table}] SET {setClause}";

                return $"Update [{schema}].[{table}] SET {setClause} WHERE {whereUpd}";

            default:
                // Other operations yield the display name and table for DML entries, and an empty
                // string otherwise.
                if (!entry.IsDml)
                    return "";
                return $"{entry.OperationDisplay} [{schema}].[{table}]";
        }
    }

    private static string BuildWhereClause(
        List<TableColumnInfo> keyCols,
        Dictionary<string, object> values,
        Dictionary<string, TableColumnInfo>? colMap = null,
        IReadOnlyCollection<string>? excludeFromWhere = null)
    {
        var whereParts = new List<string>();
        foreach (var col in keyCols)
        {
            if (values.TryGetValue(col.ColumnName, out var v))
                whereParts.Add($"[{EscapeBrackets(col.ColumnName)}] = {FormatSqlValue(v, col)}");
        }
        // A partial key still counts: if only one of two key columns was decoded, only that one is
        // matched.
        if (whereParts.Count > 0)
            return string.Join(" AND ", whereParts);

        // The exclusion set compares case-insensitively, matching how decoded names and column
        // names are compared elsewhere.
        var exclude = excludeFromWhere is not null
            ? new HashSet<string>(excludeFromWhere, StringComparer.OrdinalIgnoreCase)
            : null;

        // Fallback: first pass skips columns updated by this operation.
        CollectWhereParts(whereParts, values, colMap, exclude);

        // Last resort: all decoded columns (e.g. heap tables).
        if (whereParts.Count == 0)
            CollectWhereParts(whereParts, values, colMap, null);

        if (whereParts.Count > 0)
            return string.Join(" AND ", whereParts);
        return "-- TODO: primary key values not found in decoded data";
    }

    private static void CollectWhereParts(
        List<string> parts,
        Dictionary<string, object> values,
        Dictionary<string, TableColumnInfo>? colMap,
        HashSet<string>? exclude)
    {
        // Appends one predicate per decoded value, in dictionary order, skipping marker keys and
        // excluded names. Null and DBNull become IS NULL, and columns missing from colMap are
        // formatted by their runtime type.
        foreach (var kvp in values)
        {
            if (kvp.Key.StartsWith("[")) continue;
            if (exclude is not null && exclude.Contains(kvp.Key)) continue;

            TableColumnInfo? col = null;
            colMap?.TryGetValue(kvp.Key, out col);
            if (kvp.Value is null || kvp.Value is DBNull)
                parts.Add($"[{EscapeBrackets(kvp.Key)}] IS NULL");
            else
                parts.Add($"[{EscapeBrackets(kvp.Key)}] = {FormatSqlValue(kvp.Value, col)}");
        }
    }

    /// <summary>Adds a comment when the WHERE clause could not use the primary key.</summary>
    private static void AppendWhereNote(StringBuilder sb, List<TableColumnInfo> keyCols, string? allColsKind = null)
    {
        // Writes at most one note. An empty key list means every decoded column was used.
        // Otherwise there is no note if any key column is a primary key; failing that, the unique
        // key note or the identity note is written, checked in that order. allColsKind labels the
        // image used, e.g. 'pre-update'.
        if (keyCols.Count == 0)
        {
            var kind = string.IsNullOrEmpty(allColsKind) ? "" : allColsKind + " ";
            sb.AppendLine($"-- NOTE: no primary key on this table; all {kind}columns matched in WHERE.");
            return;
        }
        if (keyCols.Any(c => c.IsPrimaryKey)) return;
        if (keyCols.Any(c => c.IsUniqueKey))
        {
            sb.AppendLine("-- NOTE: no primary key; WHERE uses unique key column(s).");
            return;
        }
        if (keyCols.Any(c => c.IsIdentity))
        {
            sb.AppendLine("-- NOTE: no primary key; WHERE uses identity column.");
            return;
        }
    }

    /// <summary>Compute which columns actually changed between before and after values.
    /// Identity columns and internal markers are skipped; the result is in schema ordinal order.</summary>
    private static List<string> ComputeModifiedColumns(
        Dictionary<string, object> before,
        Dictionary<string, object> after,
        List<TableColumnInfo> columns)
    {
        // Walks the case-insensitive union of before and after keys, skipping markers and identity
        // columns, and keeps a column when the string forms differ ordinally. A column present on
        // one side only is compared against an empty string, so it counts as changed unless its
        // value prints as empty.
        var pkNames = new HashSet<string>(columns.Where(c => c.IsPrimaryKey).Select(c => c.ColumnName),
            StringComparer.OrdinalIgnoreCase);
        var positions = columns.ToDictionary(c => c.ColumnName, c => c.OrdinalPosition,
            StringComparer.OrdinalIgnoreCase);

        var modifiedCols = new List<string>();
        foreach (var key in before.Keys.Union(after.Keys, StringComparer.OrdinalIgnoreCase))
        {
            if (key.StartsWith("[")) continue;
            if (columns.Any(c => c.IsIdentity && c.ColumnName.Equals(key, StringComparison.OrdinalIgnoreCase)))
                continue;

            before.TryGetValue(key, out var bv);
            after.TryGetValue(key, out var av);
            var bStr = bv?.ToString() ?? "";
            var aStr = av?.ToString() ?? "";

            if (pkNames.Contains(key))
            {
                if (!string.Equals(bStr, aStr, StringComparison.Ordinal))
                    modifiedCols.Add(key);
                continue;
            }

            if (string.Equals(bStr, aStr, StringComparison.Ordinal)) continue;
            modifiedCols.Add(key);
        }

        // Sorted by schema ordinal position. Names not in the schema go last and keep their
        // relative order, because OrderBy is stable.
        return modifiedCols.OrderBy(k => positions.TryGetValue(k, out var p) ? p : int.MaxValue).ToList();
    }

    /// <summary>Surface lookup-status from the decoded values, in one of two styles:
    /// — clean verified tag → a single "Lookup:" line;
    /// — anything else (warning, placeholder, custom message) → high-visibility banner</summary>
    private static void AppendLookupStatus(StringBuilder sb, RowChange change)
    {
        // The after image's [LookupStatus] wins over the before image's. Non-string or empty
        // values are ignored, and with no status nothing is written.
        string? status = null;
        if (change.AfterValues.TryGetValue("[LookupStatus]", out var a) && a is string s1 && !string.IsNullOrEmpty(s1))
            status = s1;
        else if (change.BeforeValues.TryGetValue("[LookupStatus]", out var b) && b is string s2 && !string.IsNullOrEmpty(s2))
            status = s2;
        if (string.IsNullOrEmpty(status)) return;

        // Only a status that starts exactly with 'verified by physloc lookup' and does not contain
        // the case-sensitive word WARNING gets the one-line form.
        if (status.StartsWith("verified by physloc lookup", StringComparison.Ordinal)
            && !status.Contains("WARNING", StringComparison.Ordinal))
        {
            sb.AppendLine($"-- Lookup: {status}");
            return;
        }

        sb.AppendLine("-- ╔══════════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("-- ║  ⚠  LOOKUP WARNING — review before executing                         ║");
        sb.AppendLine("-- ╠══════════════════════════════════════════════════════════════════════╣");
        // Each wrapped line is padded to 68 characters so the right border lines up with the box's
        // top and bottom rules.
        foreach (var line in WrapForBanner(status, 68))
            sb.AppendLine($"-- ║  {line.PadRight(68)}║");
        sb.AppendLine("-- ║  Generated script may set partial / placeholder values. Verify each  ║");
        sb.AppendLine("-- ║  column and WHERE clause manually before running.                    ║");
        sb.AppendLine("-- ╚══════════════════════════════════════════════════════════════════════╝");
    }

    private static IEnumerable<string> WrapForBanner(string text, int width)
    {
        // Greedy word wrap on single spaces: a word joins the current line while the line length
        // plus the word plus one separator fits the width. With width 10, 'lookup status warning'
        // yields 'lookup', 'status' and 'warning' on three lines. A word longer than the width is
        // not split.
        var words = text.Split(' ');
        var line = new StringBuilder();
        foreach (var w in words)
        {
            if (line.Length + w.Length + 1 > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(w);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>True only when both sides have a value and they differ (a real change to undo/redo).</summary>
    private static bool ValuesDiffer(Dictionary<string, object> before, Dictionary<string, object> after, string column)
    {
        // Requires the column in before and a settable value on both sides, then compares string
        // forms ordinally. So int 10 against decimal 10.0 counts as a change, while null against
        // DBNull does not, since both print as empty.
        if (!before.ContainsKey(column)) return false;
        if (!HasSettableValue(after, column)) return false;
        if (!HasSettableValue(before, column)) return false;
        var bStr = before[column]?.ToString() ?? "";
        var aStr = after[column]?.ToString() ?? "";
        return !string.Equals(bStr, aStr, StringComparison.Ordinal);
    }

    private static bool HasSettableValue(Dictionary<string, object> values, string column)
    {
        // Missing keys and empty strings are not settable. Null, DBNull and the literal text NULL
        // are settable and stand for SQL NULL. Text starting with '<partial' or '<modified' is
        // rejected.
        if (!values.TryGetValue(column, out var v)) return false;
        if (v is null || v is DBNull) return true;
        var s = v.ToString() ?? "";
        if (string.Equals(s, "NULL", StringComparison.Ordinal)) return true;
        if (s.Length == 0) return false;
        // Decoder placeholders must never become SET clauses.
        if (s.StartsWith("<partial", StringComparison.Ordinal)) return false;
        if (s.StartsWith("<modified", StringComparison.Ordinal)) return false;
        return true;
    }

    /// <summary>Keep only insertable / updatable table columns from decoded value names.</summary>
    private static List<string> SettableColumns(IEnumerable<string> names, List<TableColumnInfo> columns)
    {
        // Keeps, in input order, the names that are real schema columns and are not markers,
        // identity columns, or timestamp/rowversion columns, none of which SQL Server lets a
        // statement assign directly.
        var byName = columns.ToDictionary(c => c.ColumnName, StringComparer.OrdinalIgnoreCase);
        return names.Where(n =>
        {
            if (string.IsNullOrEmpty(n) || n.StartsWith("[")) return false;
            if (!byName.TryGetValue(n, out var col)) return false;
            if (col.IsIdentity) return false;
            var t = col.DataType.ToLowerInvariant();
            return t != "timestamp" && t != "rowversion";
        }).ToList();
    }

    private static void AppendInsert(StringBuilder sb, string schema, string table,
        List<string> cols, Dictionary<string, object> values, Dictionary<string, TableColumnInfo> colMap, List<TableColumnInfo> columns)
    {
        // Drops timestamp/rowversion columns, then wraps the INSERT in IDENTITY_INSERT ON/OFF only
        // when an identity column is among the inserted names, so the logged identity value is
        // reused. values must hold every name in cols; the callers take those names from the same
        // dictionary.
        cols = cols.Where(c => colMap.GetValueOrDefault(c)?.DataType.ToLowerInvariant() is not ("timestamp" or "rowversion")).ToList();
        var hasIdentity = columns.Any(c => c.IsIdentity && cols.Any(n => n.Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase)));
        if (hasIdentity)
            sb.AppendLine($"SET IDENTITY_INSERT [{schema}].[{table}] ON;");

        sb.AppendLine($"INSERT INTO [{schema}].[{table}]");
        sb.AppendLine($"    ({string.Join(", ", cols.Select(c => $"[{EscapeBrackets(c)}]"))})");
        sb.AppendLine("VALUES");
        sb.AppendLine($"    ({string.Join(", ", cols.Select(c => FormatSqlValue(values[c], colMap.GetValueOrDefault(c))))});");

        if (hasIdentity)
            sb.AppendLine($"SET IDENTITY_INSERT [{schema}].[{table}] OFF;");
    }

    /// <summary>Column name keys (excluding internal markers like "[AllocUnit]") in schema ordinal order</summary>
    private static List<string> OrderColumns(IEnumerable<string> keys, List<TableColumnInfo> columns)
    {
        // Filters out marker keys and orders the names by schema position, with unknown names last
        // in their original order.
        var positions = columns.ToDictionary(c => c.ColumnName, c => c.OrdinalPosition,
            StringComparer.OrdinalIgnoreCase);
        return keys.Where(k => !k.StartsWith("["))
                   .OrderBy(k => positions.TryGetValue(k, out var p) ? p : int.MaxValue)
                   .ToList();
    }

    /// <summary>
    /// True when at least one non-marker key holds a settable value, including an explicit NULL. An
    /// image holding only markers, empty strings or decoder placeholders is not usable.
    /// </summary>
    private static bool HasUsableValues(Dictionary<string, object> values)
        => values.Keys.Any(k => !k.StartsWith("[") && HasSettableValue(values, k));

    private static bool IsComplexOrLobColumn(TableColumnInfo? col)
    {
        // An unknown column (null) is treated as simple.
        if (col is null) return false;
        return col.DataType.ToLowerInvariant() switch
        {
            "xml" or "hierarchyid" or "sql_variant" or "geometry" or "geography" or "varbinary" or "image" or "ntext" or "binary" or "text" => true,
            _ => false
        };
    }

    private static string FormatSqlValue(object value, TableColumnInfo? col = null)
    {
        // Renders a value as a T-SQL literal, driven by the column's declared type when known and
        // by the runtime type otherwise. DateTimes use invariant ISO-style text with milliseconds,
        // or seven fractional digits for datetime2, e.g. 10:15:30.1234567.
        if (value is null || value is DBNull) return "NULL";
        var s = value is DateTime d
            ? d.ToString(col?.DataType?.ToLowerInvariant() == "datetime2" ? "yyyy-MM-ddTHH:mm:ss.fffffff" : "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // A value whose text is NULL becomes the NULL keyword rather than a string.
        if (string.Equals(s, "NULL", StringComparison.Ordinal)) return "NULL";
        // Partial bytes: comment the placeholder out so the rest of the script
        // can still execute, and let the user fill it from the backup.
        if (s.StartsWith("<partial bytes:", StringComparison.Ordinal))
            return $"/* !! PARTIAL BYTES — original {s} — full value NOT recoverable from log; review/replace before executing !! */";

        // Column-type-aware formatting: bit needs 1/0 not TRUE/FALSE; binary values
        // get a 0x prefix when missing.
        var dataType = col?.DataType?.ToLowerInvariant() ?? "";
        switch (dataType)
        {
            // Numeric types are emitted unquoted as invariant-culture text, so a decimal 12.50
            // stays 12.50 regardless of the machine's culture.
            case "int" or "bigint" or "smallint" or "tinyint" or "decimal" or "numeric"
                or "money" or "float" or "smallmoney" or "real":
                return s;
            case "bit":
                // A bool prints as True or False, which becomes 1 or 0. Other text, such as an
                // already numeric 1, passes through unchanged.
                return bool.TryParse(s, out var bit) ? (bit ? "1" : "0") : s;
            case "datetime" or "date" or "time" or "datetime2" or "smalldatetime" or "uniqueidentifier":
                return $"'{s.Replace("'", "''")}'";
            case "binary" or "image" or "varbinary":
                // Binary text gets a 0x prefix unless it already has one in either case, so ABCD
                // becomes 0xABCD.
                return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s : $"0x{s}";
            case "varchar" or "text" or "char":
                return $"'{s.Replace("'", "''")}'";
            // xml and the Unicode text types go through an N-prefixed literal.
            case "xml" or "nvarchar" or "nchar" or "ntext":
                return $"N'{s.Replace("'", "''")}'";
            default:
                // With no known type, numbers are unquoted, bools become 1 or 0, DateTimes are
                // single-quoted, and everything else becomes an N-prefixed string with quotes
                // doubled, e.g. O'Neil becomes N'O''Neil'.
                return (value is int or long or short or byte or decimal or float or double)
                    ? s
                    : value is bool b
                        ? (b ? "1" : "0")
                        : value is DateTime
                            ? $"'{s}'"
                            : $"N'{s.Replace("'", "''")}'";
        }
    }

    private static void AppendDecodedValues(StringBuilder sb, string label, Dictionary<string, object> values)
    {
        // Lists every key, markers included, as comment lines. Line breaks inside a value are
        // replaced by spaces, so a value cannot break out of its comment line.
        sb.AppendLine($"{label}:");
        foreach (var kvp in values)
            sb.AppendLine($"--   {kvp.Key} = {kvp.Value?.ToString()?.ReplaceLineEndings(" ")}");
    }

    /// <summary>
    /// Doubles closing brackets for use inside [ ]: a]b becomes a]]b. Opening brackets need no
    /// escaping.
    /// </summary>
    private static string EscapeBrackets(string name) => name.Replace("]", "]]");
}
