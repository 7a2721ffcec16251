/*
 * Runs TransactionLogService's read methods against a local SQL Server protocol server that
 * StandInFixture starts over the sample data. IClassFixture means one server is started for the
 * class and all its tests share it. Each test gets a service built from the fixture's connection
 * string. Every expected id, LSN, count and name comes from that sample data, so the assertions
 * change whenever the sample changes. The tests cover online and offline log reads, incremental
 * reads after an LSN, catalog lists and the SqlException numbers for a bad login and for an
 * unknown database.
 */
using Microsoft.Data.SqlClient;
using PridaNix.Models;
using PridaNix.Services;
using Xunit;

namespace PridaNix.Tests;

/// <summary>TransactionLogService's reads, as the program calls them, against the stand-in's sample.</summary>
public class LogReadTests : IClassFixture<StandInFixture>
{
    /// <summary>
    /// The SID the sample gives the login of the UPDATE transaction; it is compared as text.
    /// </summary>
    private const string AppUserSid = "0x9C3E2A7B5D1F4E68A0B4C2D6E8F01A2B";
    private readonly StandInFixture _fx;
    private readonly TransactionLogService _svc;

    public LogReadTests(StandInFixture fx)
    {
        _fx = fx;
        _svc = new TransactionLogService(fx.ConnectionString);
    }

    [Fact]
    public async Task ReadOnlineLog_MapsTableLoginSidTimesPageAndSlot()
    {
        var entries = await _svc.ReadOnlineLogAsync("ShopDb", new LogFilter { ExcludeSystemTransactions = true });

        // The transaction ending in 3ed is the sample's UPDATE of one customer row.
        var update = entries.Where(e => e.TransactionId == "0000:000003ed").ToList();
        var begin = update.Single(e => e.Operation == "LOP_BEGIN_XACT");
        // The login, SID and transaction name come from the BEGIN row, while the table, page and
        // slot are checked on the MODIFY row below.
        Assert.Equal(("app_user", AppUserSid, "UPDATE"), (begin.LoginName, begin.TransactionSid, begin.TransactionName));
        Assert.Equal(new DateTime(2025, 1, 15, 10, 15, 0), begin.TransactionBeginTime);
        Assert.Equal(new DateTime(2025, 1, 15, 10, 15, 1), update.Single(e => e.Operation == "LOP_COMMIT_XACT").TransactionEndTime);
        var modify = update.Single(e => e.Operation == "LOP_MODIFY_ROW");
        Assert.Equal(("dbo", "Customers", 1, 0x118, 1), (modify.SchemaName, modify.TableName, modify.FileId, modify.PageId, modify.SlotId));
        Assert.Equal((8, LogSourceType.OnlineDatabase, "ShopDb"), (modify.RowLogContentLength, modify.Source, modify.DatabaseName));

        // NotEmpty makes sure the filter is really tested: without it, an empty result would pass
        // the Assert.All check.
        var longOnes = await _svc.ReadOnlineLogAsync("ShopDb", new LogFilter { MinLogRecordLength = 125 });
        Assert.NotEmpty(longOnes);
        Assert.All(longOnes, e => Assert.True(e.LogRecordLength >= 125));
        Assert.Equal(new[] { "dbo.Customers", "dbo.Products" }, await _svc.GetAffectedTablesAsync("ShopDb"));
    }

    [Fact]
    public async Task ReadNewEntries_ReturnsOnlyWhatFollowsTheLsn()
    {
        // The LSN passed in is the last one already seen. The call returns the entries after it,
        // together with the newest LSN, for use in the next call.
        var (entries, lastLsn) = await _svc.ReadNewEntriesAsync("ShopDb", "00000025:000000b8:0003",
            new LogFilter { ExcludeSystemTransactions = true });

        Assert.Equal(7, entries.Count);
        // Each LSN part is fixed-width lowercase hex, so ordinal string order matches LSN order.
        Assert.All(entries, e => Assert.True(string.CompareOrdinal(e.CurrentLsn, "00000025:000000b8:0003") > 0));
        Assert.Equal("00000025:000000c8:0004", lastLsn);
    }

    [Fact]
    public async Task ReadOfflineLog_TakesDatabaseFromBackupHeader_AndMissingFileFails()
    {
        var path = StandInFixture.SamplePath("ShopDb_log.trn");
        // The database name comes from the backup header, not from the file name, and every row
        // records the file it came from.
        var entries = await _svc.ReadOfflineLogAsync(path);

        Assert.Equal(22, entries.Count);
        Assert.All(entries, e => Assert.Equal(("ShopDb", LogSourceType.BackupFile, path), (e.DatabaseName, e.Source, e.SourceFilePath)));
        Assert.Contains(entries, e => e.Operation == "LOP_MODIFY_ROW" && e.TableName == "Customers");

        // The server opens the file itself, so a missing file fails with SqlException rather than
        // a file-system exception.
        await Assert.ThrowsAsync<SqlException>(() => _svc.ReadOfflineLogAsync(StandInFixture.SamplePath("missing.trn")));
    }

    [Fact]
    public async Task Catalog_ListsDatabasesTablesLoginsAndColumns()
    {
        Assert.Equal(new[] { "ArchiveDb", "ShopDb" }, await _svc.GetDatabasesAsync());
        Assert.Equal(new[] { "dbo.Customers", "dbo.Products" }, await _svc.GetTablesForFilterAsync("ShopDb"));
        Assert.Equal(new[] { "app_user", "investigator", "sa" }, await _svc.GetLoginsForFilterAsync());

        var cols = await _svc.GetTableColumnsAsync("ShopDb", "dbo", "Customers");
        Assert.Equal(new[] { "CustomerId", "Name", "Email", "Balance", "CreatedAt", "IsActive" }, cols.Select(c => c.ColumnName));
        // Property patterns check several column facts at once; the first column is an int
        // identity primary key.
        Assert.True(cols[0] is { IsPrimaryKey: true, IsIdentity: true, IsUniqueKey: true, OrdinalPosition: 1, DataType: "int" });
        Assert.True(cols[2] is { IsNullable: true, MaxLength: 100, IsPrimaryKey: false, IsIdentity: false });
        var price = (await _svc.GetTableColumnsAsync("ShopDb", "dbo", "Products"))[2];
        Assert.Equal(("decimal", 9, 2), (price.DataType, price.Precision, price.Scale));
        // An unknown table returns an empty list, not an exception.
        Assert.Empty(await _svc.GetTableColumnsAsync("ShopDb", "dbo", "NoSuchTable"));
    }

    [Fact]
    public async Task WrongPasswordOrUnknownDatabase_FailWithSqlException()
    {
        var bad = new TransactionLogService(_fx.ConnectionStringFor("investigator", "wrong"));
        // SQL Server reports a failed login as error 18456 and an unknown database as error 911.
        Assert.Equal(18456, (await Assert.ThrowsAsync<SqlException>(() => bad.GetDatabasesAsync())).Number);
        Assert.Equal(911, (await Assert.ThrowsAsync<SqlException>(() => _svc.ReadOnlineLogAsync("NoSuchDb"))).Number);
    }
}
