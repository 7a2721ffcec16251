using System.Text.RegularExpressions;
using PridaNix.Models;
using PridaNix.Services;
using Xunit;

namespace PridaNix.Tests;

/// <summary>Row images decoded through the SQL Server stand-in (Data/datachange.json), and the recovery
/// scripts built on them. Log: T1 insert tEmployee 12345 (the public example record); T2 update of that
/// row (DEPT01→DEPT02); T3 delete Customers 7; T4 update Customers 8 (only live row); T5 update of
/// tEmployee 2 whose live row has changed since.</summary>
public class DataChangeTests : IClassFixture<DataChangeTests.Fixture>, IAsyncLifetime
{
    public class Fixture : StandInFixture
    {
        public Fixture() : base(SamplePath(Path.Combine("..", "..", "..", "tests", "PridaNix.Tests", "Data", "datachange.json")), "sa", "pw") { }
    }

    private readonly string _cs;
    /// <summary>
    /// Stays empty until InitializeAsync replaces both lists.
    /// </summary>
    private List<LogEntry> _entries = new();
    private List<TransactionInfo> _txns = new();

    public DataChangeTests(Fixture fx) => _cs = fx.ConnectionString;

    public async Task InitializeAsync()
    {
        // EnrichTransactionMetadata works on the same list and returns nothing, so it must run
        // before BuildTransactions for the grouping to see what it sets.
        _entries = await new TransactionLogService(_cs).ReadOnlineLogAsync("Shop");
        TransactionLogService.EnrichTransactionMetadata(_entries);
        _txns = TransactionLogService.BuildTransactions(_entries);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Maps a test transaction number to its id. For n = 1, 0x3e7 + 1 = 0x3e8, which gives
    /// "0000:000003e8". Single throws if no transaction or several match.
    /// </summary>
    private TransactionInfo Tx(int n) => _txns.Single(t => t.TransactionId == $"0000:{0x3e7 + n:x8}");

    /// <summary>
    /// Single requires exactly one DML entry in the transaction. Its detail is fetched by LSN with
    /// an empty file path, unlike the .trn file used in the GetEntryDetail test. The whole entry
    /// list is passed so an update can be rebuilt from earlier entries.
    /// </summary>
    private async Task<(RowChange Change, List<ColumnChange> Diffs)> DecodeAsync(int txn)
    {
        var svc = new DataChangeService(_cs);
        var entry = Tx(txn).Entries.Single(e => e.IsDml);
        var detail = await svc.GetEntryDetailAsync("Shop", entry.CurrentLsn, "");
        return await svc.DecodeEntryAsync("Shop", entry, detail, _entries);
    }

    /// <summary>
    /// Collapses every whitespace run to one space, so the assertions don't depend on the scripts'
    /// line breaks or indentation.
    /// </summary>
    private static string Flat(RecoveryScript s) => Regex.Replace(s.SqlScript, @"\s+", " ");

    [Fact]
    public async Task DecodeEntry_InsertDeleteAndUpdates()
    {
        // The insert has no before image, so the diff for strName (index 1) has a null old value.
        var (ins, insDiffs) = await DecodeAsync(1);
        Assert.Equal(new object[] { "12345", "ABCD", "DEPT01", "BBBBB" }, ins.AfterValues.Values);
        Assert.Equal("intRoll=12345", ins.PrimaryKeyDisplay);
        Assert.Equal(("strName", null, "ABCD"), (insDiffs[1].ColumnName, insDiffs[1].OldValue, insDiffs[1].NewValue));

        var (del, delDiffs) = await DecodeAsync(3);
        // Customers columns run Id, Active, Price, Score, Born, Day, Name. Index 4 (Born) is
        // DBNull, and its diff renders it as the text "NULL".
        Assert.Equal(new object[] { "7", true, "19.9900", "-3.50", DBNull.Value, "2024-02-29", "Zoë" }, del.BeforeValues.Values);
        Assert.Equal("NULL", delDiffs[4].OldValue);

        // T1's insert of the same row is in the loaded log, so T2 is resolved without a lookup and
        // no [LookupStatus] entry is added.
        var (fromLog, _) = await DecodeAsync(2);
        Assert.Equal(("DEPT01", "DEPT02"), (fromLog.BeforeValues["strDeptCode"], fromLog.AfterValues["strDeptCode"]));
        Assert.False(fromLog.AfterValues.ContainsKey("[LookupStatus]"));

        // Customers 8 has no earlier image in the log, so its row comes from the live table by
        // physloc. Born keeps its milliseconds.
        var (live, _) = await DecodeAsync(4);
        Assert.StartsWith("verified by physloc lookup", (string)live.AfterValues["[LookupStatus]"]);
        Assert.Equal(("10.00", "12.50"), (live.BeforeValues["Score"], live.AfterValues["Score"]));
        Assert.Equal("2001-02-03 04:05:06.007", live.BeforeValues["Born"]);

        // The live row differs from the logged one. The status carries a WARNING and the before
        // value is marked "<modified".
        var (changed, _) = await DecodeAsync(5);
        Assert.Contains("WARNING", (string)changed.AfterValues["[LookupStatus]"]);
        Assert.StartsWith("<modified", (string)changed.BeforeValues["strDeptCode"]);
        Assert.Equal("EVE", changed.AfterValues["strName"]);
    }

    [Fact]
    public async Task GetEntryDetail_ReadsFileAndToleratesUnknownLsn()
    {
        var svc = new DataChangeService(_cs);
        // An LSN missing from the log yields a detail with null contents instead of throwing.
        Assert.Null((await svc.GetEntryDetailAsync("Shop", "00000099:00000001:0001", "")).RowLogContents0);

        var file = Path.Combine(Path.GetTempPath(), $"datachange-{Guid.NewGuid():N}.trn");
        // The .trn file holds JSON; the hex contents come back without their 0x prefix.
        File.WriteAllText(file, """{"databaseName":"Shop","log":[{"Current LSN":"00000030:00000001:0001","Offset in Row":13,"RowLog Contents 0":"0x31","RowLog Contents 1":"0x32"}]}""");
        try
        {
            var d = await svc.GetEntryDetailAsync("Shop", "00000030:00000001:0001", file);
            Assert.Equal((13, "31", "32"), (d.OffsetInRow, d.Contents0Hex, d.Contents1Hex));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task UndoAndRedoScripts_UseKeyWhereClauses()
    {
        var rec = new RecoveryService(_cs);
        Assert.Contains("DELETE FROM [dbo].[tEmployee] WHERE [intRoll] = 12345", Flat(await rec.GenerateUndoScriptAsync("Shop", Tx(1))));
        Assert.Contains("INSERT INTO [dbo].[tEmployee] ([intRoll], [strName], [strDeptCode], [strCity]) VALUES (12345, 'ABCD', 'DEPT01', 'BBBBB');",
            Flat(await rec.GenerateRedoScriptAsync("Shop", Tx(1))));
        // The bit true becomes 1. Only the non-ASCII text gets the N prefix, unlike 'ABCD' above.
        Assert.Contains("VALUES (7, 1, 19.9900, -3.50, NULL, '2024-02-29', N'Zoë');", Flat(await rec.GenerateUndoScriptAsync("Shop", Tx(3))));
        Assert.Contains("DELETE FROM [dbo].[Customers] WHERE [Id] = 7", Flat(await rec.GenerateRedoScriptAsync("Shop", Tx(3))));

        // Undo of one transaction sees only its own entries: T2's row is found by physloc.
        var undoT2 = Flat(await rec.GenerateUndoScriptAsync("Shop", Tx(2)));
        // Tx(2) alone lacks T1's insert, so the before row has to come from the live table.
        Assert.Contains("-- Lookup: verified by physloc lookup", undoT2);
        Assert.Contains("UPDATE [dbo].[tEmployee] SET [strDeptCode] = 'DEPT01' WHERE [intRoll] = 12345", undoT2);
        Assert.Contains("UPDATE [dbo].[Customers] SET [Score] = 12.50 WHERE [Id] = 8", Flat(await rec.GenerateRedoScriptAsync("Shop", Tx(4))));
        // The row changed after T5, so its UPDATE is withheld and the script says so.
        var undoT5 = Flat(await rec.GenerateUndoScriptAsync("Shop", Tx(5)));
        Assert.Contains("LOOKUP WARNING", undoT5);
        Assert.Contains("UPDATE [dbo].[tEmployee] was not emitted", undoT5);
    }

    [Fact]
    public async Task PointInTimeAndIsolationScripts()
    {
        var rec = new RecoveryService(_cs);
        // Two transactions are reverted and no DELETE appears, so T1's insert is not among those
        // undone.
        var pit = Flat(await rec.GeneratePointInTimeScriptAsync("Shop", "dbo.tEmployee", new DateTime(2024, 5, 1, 10, 2, 0), _txns));
        Assert.Contains("UPDATE [dbo].[tEmployee] SET [strDeptCode] = 'DEPT01' WHERE [intRoll] = 12345", pit);
        Assert.DoesNotContain("Lookup: verified", pit); // T2's row is rebuilt from T1's insert in the loaded log
        Assert.DoesNotContain("DELETE FROM", pit);
        Assert.Contains("Total transactions to revert: 2", pit);

        // Undoing T1 and T3 together emits both inverse statements in one script.
        var iso = Flat(await rec.GenerateIsolationUndoScriptAsync("Shop", new() { Tx(1), Tx(3) }));
        Assert.Contains("DELETE FROM [dbo].[tEmployee] WHERE [intRoll] = 12345", iso);
        Assert.Contains("INSERT INTO [dbo].[Customers] ([Id], [Active], [Price], [Score], [Born], [Day], [Name])", iso);
    }

    [Fact]
    public void RowScripts_DefaultSchema_SkipRowversion_InvariantLiterals_CommentedValues()
    {
        var cols = new List<TableColumnInfo>
        {
            new() { ColumnName = "Id", DataType = "int", IsPrimaryKey = true, OrdinalPosition = 1 },
            new() { ColumnName = "Note", DataType = "varchar", OrdinalPosition = 2 },
            new() { ColumnName = "Ver", DataType = "timestamp", OrdinalPosition = 3 },
            new() { ColumnName = "Price", DataType = "decimal", OrdinalPosition = 4 },
            new() { ColumnName = "At", DataType = "datetime2", OrdinalPosition = 5 },
        };
        var entry = new LogEntry { Operation = "LOP_DELETE_ROWS", SchemaName = "", TableName = "T" };
        // The Note value contains a newline followed by SQL. Ver is a timestamp column and must be
        // left out of the INSERT.
        var change = new RowChange { BeforeValues = new() { ["Id"] = "1", ["Note"] = "a\nDROP TABLE T", ["Ver"] = "0x00000000000007D1",
            ["Price"] = 1.5m, ["At"] = new DateTime(2024, 3, 4, 5, 6, 7).AddTicks(1234567) } };
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma; the expected 1.5 and the ISO datetime2 literal show that
        // literals ignore the current culture. The finally block restores the culture so later
        // tests don't inherit it.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        try
        {
            // The empty SchemaName becomes [dbo].
            Assert.Contains("INSERT INTO [dbo].[T] ([Id], [Note], [Price], [At]) VALUES (1, 'a DROP TABLE T', 1.5, '2024-03-04T05:06:07.1234567');",
                Regex.Replace(RecoveryService.GenerateRowUndoScript("Shop", entry, change, cols), @"\s+", " "));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        var redo = RecoveryService.GenerateRowRedoScript("Shop", entry, change, cols);
        // In the redo of a delete, the line holding the injected text must be a comment.
        Assert.All(redo.Split('\n').Where(l => l.Contains("DROP TABLE")), l => Assert.StartsWith("--", l.TrimStart()));
    }

    [Fact]
    public void ResolveKeyColumns_FallsBackToUniqueThenIdentity()
    {
        TableColumnInfo Col(string n, bool unique = false, bool identity = false) => new() { ColumnName = n, IsUniqueKey = unique, IsIdentity = identity };
        // No column is a primary key here. A unique column wins over an identity column, identity
        // is used only when no unique column exists, and the result is empty when neither exists.
        Assert.Equal(new[] { "U" }, DataChangeService.ResolveKeyColumns(new() { Col("I", identity: true), Col("U", unique: true) }).Select(c => c.ColumnName));
        Assert.Equal(new[] { "I" }, DataChangeService.ResolveKeyColumns(new() { Col("A"), Col("I", identity: true) }).Select(c => c.ColumnName));
        Assert.Empty(DataChangeService.ResolveKeyColumns(new() { Col("A") }));
    }
}
