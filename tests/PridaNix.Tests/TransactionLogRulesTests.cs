/*
 * Checks the rules that TransactionLogService applies to log rows after they are read, using rows
 * built in memory with no server. A test's rows go through EnrichTransactionMetadata, then
 * BuildTransactions, then BuildSummary and BuildTimeline, so each step works on the output of the
 * one before. Other tests call StripNoise and StampDdlObjectNames directly to check which rows are
 * dropped and which names are moved. E fills in defaults from the operation and the table name, so
 * each row can be written in a single line.
 */
using PridaNix.Models;
using PridaNix.Services;
using Xunit;

namespace PridaNix.Tests;

/// <summary>The rules TransactionLogService applies to log rows after they are read.</summary>
public class TransactionLogRulesTests
{
    /// <summary>
    /// Each row's time is T0 plus its secs argument.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 10, 0, 0);

    /// <summary>
    /// XACT operations get LCX_NULL whatever ctx is given. A table name in parentheses gets no
    /// schema. The allocation unit defaults to "dbo." plus the table name. Begin time is set only
    /// on BEGIN rows, and end time only on COMMIT or ABORT rows.
    /// </summary>
    private static LogEntry E(string txn, string op, string table = "", string ctx = "LCX_CLUSTERED",
        string name = "", string login = "", int secs = 0, string desc = "", string alloc = "") => new()
    {
        TransactionId = txn, Operation = op, Context = op.EndsWith("XACT") ? "LCX_NULL" : ctx,
        TableName = table, SchemaName = table.Length > 0 && !table.StartsWith("(") ? "dbo" : "",
        AllocUnitName = alloc.Length > 0 ? alloc : table.Length > 0 ? "dbo." + table : "",
        TransactionName = name, LoginName = login, Description = desc, LogRecordLength = 100,
        TransactionBeginTime = op == "LOP_BEGIN_XACT" ? T0.AddSeconds(secs) : DateTime.MinValue,
        TransactionEndTime = op is "LOP_COMMIT_XACT" or "LOP_ABORT_XACT" ? T0.AddSeconds(secs) : null,
    };

    [Fact]
    public void Transactions_AreCommittedRolledBackOrOpen_AndSummarised()
    {
        var entries = new List<LogEntry>
        {
            E("0000:00000001", "LOP_BEGIN_XACT", name: "INSERT", login: "alice"),
            E("0000:00000001", "LOP_INSERT_ROWS", "Orders"),
            E("0000:00000001", "LOP_COMMIT_XACT", secs: 2),
            E("0000:00000002", "LOP_BEGIN_XACT", name: "UPDATE", login: "bob", secs: 5),
            E("0000:00000002", "LOP_MODIFY_ROW", "Orders"),
            E("0000:00000002", "LOP_ABORT_XACT", secs: 6),
            E("0000:00000003", "LOP_BEGIN_XACT", name: "DELETE", login: "bob", secs: 9),
            E("0000:00000003", "LOP_DELETE_ROWS", "Customers", "LCX_MARK_AS_GHOST"),
        };
        // The insert row had no login or begin time; after this call it carries both from its
        // BEGIN row.
        TransactionLogService.EnrichTransactionMetadata(entries);
        Assert.Equal("alice", entries[1].LoginName);
        Assert.Equal(T0, entries[1].TransactionBeginTime);

        // Status comes from the closing row: COMMIT gives Committed, ABORT gives RolledBack, and
        // no closing row gives Active.
        var txns = TransactionLogService.BuildTransactions(entries);
        var byId = txns.ToDictionary(t => t.TransactionId);
        Assert.Equal(TransactionStatus.Committed, byId["0000:00000001"].Status);
        Assert.Equal(T0.AddSeconds(2), byId["0000:00000001"].EndTime);
        Assert.Equal(TransactionStatus.RolledBack, byId["0000:00000002"].Status);
        Assert.Equal(TransactionStatus.Active, byId["0000:00000003"].Status);
        Assert.Equal(new[] { "dbo.Customers" }, byId["0000:00000003"].AffectedTables);
        // Transaction 3 begins at T0+9, later than the others, so it comes first.
        Assert.Equal("0000:00000003", txns[0].TransactionId); // newest first

        var s = TransactionLogService.BuildSummary(entries, txns);
        // TotalLogEntries is 3 for these eight rows, which matches the three row operations.
        Assert.Equal((1, 1, 1, 3), (s.InsertOperations, s.UpdateOperations, s.DeleteOperations, s.TotalLogEntries));
        Assert.Equal((1, 1, 1), (s.CommittedTransactions, s.RolledBackTransactions, s.ActiveTransactions));
        // The keys are schema-qualified, and Orders has one insert and one modify.
        Assert.Equal(2, s.OperationsByTable["dbo.Orders"]);
        // The latest time here is transaction 3's begin at T0+9, later than the commit at T0+2 and
        // the abort at T0+6.
        Assert.Equal(T0.AddSeconds(9), s.LastEntryTime);

        // Only the open transaction raises an alert; the timeline keeps DML transactions in time order.
        var timeline = TransactionLogService.BuildTimeline(txns);
        // The timeline is oldest first, the reverse of txns, so the open transaction is last.
        Assert.Equal(new[] { false, false, true }, timeline.Select(t => t.IsAlert));
        Assert.Equal("Open (uncommitted)", timeline[2].AlertReason);
    }

    [Fact]
    public void StripNoise_DropsGhostCleanupIndexNoiseAndSystemWork()
    {
        var entries = new List<LogEntry>
        {
            E("0000:00000010", "LOP_BEGIN_XACT", name: "user_transaction"),
            E("0000:00000010", "LOP_DELETE_ROWS", "Orders", "LCX_MARK_AS_GHOST"),
            E("0000:00000010", "LOP_DELETE_ROWS", "Orders", "LCX_MARK_AS_GHOST", alloc: "dbo.Orders.IX_Date"),
            E("0000:00000010", "LOP_INSERT_ROWS", "Orders", "LCX_INDEX_LEAF"),
            E("0000:00000010", "LOP_MODIFY_ROW", "Orders", "LCX_HEAP"),
            E("0000:00000011", "LOP_BEGIN_XACT", name: "GhostCleanupTask"),
            E("0000:00000011", "LOP_EXPUNGE_ROWS", "Orders"),
            E("0000:00000012", "LOP_BEGIN_XACT", name: "AutoStats"),
            E("0000:00000012", "LOP_MODIFY_ROW", "Orders"),
            E("0000:00000013", "LOP_BEGIN_XACT"),
            E("0000:00000013", "LOP_INSERT_ROWS", "Orders"),
        };

        var kept = TransactionLogService.StripNoise(entries);
        // Kept: the user BEGIN (0), the ghost delete on the base table (1), the heap modify (4)
        // and the unnamed transaction (9, 10). Dropped: the ghost delete on an index allocation
        // unit (2), the index-leaf insert (3), GhostCleanupTask (5, 6) and AutoStats (7, 8).
        Assert.Equal(new[] { 0, 1, 4, 9, 10 }, kept.Select(e => entries.IndexOf(e)));

        // Without system filtering the named system transactions stay; ghost cleanup and index noise don't.
        var all = TransactionLogService.StripNoise(entries, excludeSystem: false);
        Assert.Contains(entries[8], all);
        Assert.DoesNotContain(entries[5], all);
        Assert.DoesNotContain(entries[2], all);
        Assert.DoesNotContain(entries[3], all);
    }

    [Fact]
    public void StampDdlObjectNames_PutsTheTableOnTheDdlBeginRow()
    {
        var entries = new List<LogEntry>
        {
            E("0000:00000020", "LOP_BEGIN_XACT", "(dropped table)", name: "TRUNCATE TABLE"),
            E("0000:00000020", "LOP_MODIFY_ROW", "sysrowsets", alloc: "sys.sysrowsets"),
            E("0000:00000020", "LOP_MODIFY_ROW", "Invoices", "LCX_HEAP"),
        };
        // The sysrowsets row gets the sys schema, so it is a system catalog row, not a user table.
        entries[1].SchemaName = "sys";

        // The BEGIN row's table is the placeholder "(dropped table)"; the expected result shows
        // the user table Invoices on it instead of sysrowsets.
        TransactionLogService.StampDdlObjectNames(entries);

        Assert.Equal(("dbo", "Invoices"), (entries[0].SchemaName, entries[0].TableName));
        Assert.True(entries[0].IsDdl);
        Assert.StartsWith("Object definition changed", entries[0].Description);
    }
}
