/*
 * Fetches the RowLog Contents columns of one log record by LSN and decodes them against the
 * table's column metadata. The result is a pair of before/after value dictionaries and a
 * per-column diff list. Inserts and deletes decode RowLogContents0 directly. A LOP_MODIFY_ROW
 * record holds only the changed byte range, so the whole prior record is rebuilt in one of two
 * ways: by replaying earlier log images of the same file/page/slot, or by re-encoding the live row
 * found through %%physloc%%. In both cases the record is checked against the logged bytes before
 * splicing. Layout parses the record header, NULL bitmap and variable-offset array, and
 * EncodeRecord builds records in that same format so a live row can be compared byte for byte with
 * log bytes.
 */
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text;
using PridaNix.Models;
using Microsoft.Data.SqlClient;

namespace PridaNix.Services;

/// <summary>Loads a log record's row images (RowLog Contents) and decodes SQL Server's FixedVar
/// records into column values.</summary>
public class DataChangeService
{
    /// <summary>
    /// Invariant culture keeps decoded numbers and dates in one text form whatever the user's
    /// locale, and EncodeRecord parses that same text back with it.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Day zero for the day counts stored in datetime and smalldatetime values.
    /// </summary>
    private static readonly DateTime SqlEpoch = new(1900, 1, 1);
    /// <summary>
    /// Stored for any column whose value the log bytes cannot supply. It starts with '&lt;', so the
    /// key display in DecodeEntryAsync drops it.
    /// </summary>
    private const string ModifiedPlaceholder = "<modified — value not recoverable from the log>";

    private readonly string _connectionString;

    public DataChangeService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>Reads the row images of one log record by LSN, from fn_dblog or from a log/backup file.
    /// An LSN that is not found gives a detail without contents.</summary>
    public async Task<LogEntryDetail> GetEntryDetailAsync(string databaseName, string lsn, string sourceFilePath, CancellationToken ct = default)
    {
        // CurrentLsn is set first, so an LSN that is not found still returns a detail naming it,
        // with null contents and zero sizes.
        var detail = new LogEntryDetail { CurrentLsn = lsn };
        // An empty path reads the active log through fn_dblog. A path reads a log or backup file
        // through the call that TransactionLogService builds.
        var source = string.IsNullOrEmpty(sourceFilePath)
            ? "fn_dblog(NULL, NULL)"
            : TransactionLogService.BuildFnDumpDblogCall(sourceFilePath);

        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        // The database name is bracket-escaped into USE because USE takes an identifier, not a
        // parameter; the LSN goes in as a parameter.
        var sql = $@"USE [{EscapeBrackets(databaseName)}];
            SELECT [Current LSN], [RowLog Contents 0], [RowLog Contents 1], [RowLog Contents 2],
                   [RowLog Contents 3], [RowLog Contents 4], [Offset in Row], [Modify Size], [Num Elements]
            FROM {source} WHERE [Current LSN] = @lsn";
        // The timeout is 120 seconds, four times SqlClient's 30-second default.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        cmd.Parameters.AddWithValue("@lsn", lsn);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Only the first matching row is read.
        if (!await reader.ReadAsync(ct))
            return detail;

        // Ordinals follow the SELECT list: 0 is the LSN, 1 to 5 the five RowLog Contents columns,
        // and 6 to 8 the offset, size and element count. A NULL byte column becomes null and a
        // NULL number becomes 0.
        byte[]? Bytes(int i) => reader.IsDBNull(i) ? null : (byte[])reader.GetValue(i);
        int Int(int i) => reader.IsDBNull(i) ? 0 : Convert.ToInt32(reader.GetValue(i), Inv);
        detail.RowLogContents0 = Bytes(1);
        detail.RowLogContents1 = Bytes(2);
        detail.RowLogContents2 = Bytes(3);
        detail.RowLogContents3 = Bytes(4);
        detail.RowLogContents4 = Bytes(5);
        detail.OffsetInRow = Int(6);
        detail.ModifySize = Int(7);
        detail.NumElements = Int(8);
        return detail;
    }

    /// <summary>Decodes a row change: the inserted / deleted record, or for LOP_MODIFY_ROW the whole
    /// record before and after, rebuilt from an earlier image in the log or from the live row.</summary>
    public async Task<(RowChange change, List<ColumnChange> diffs)> DecodeEntryAsync(
        string databaseName, LogEntry entry, LogEntryDetail detail, List<LogEntry> allEntries, CancellationToken ct = default)
    {
        // A blank schema defaults to dbo, and that schema is both stored on the change and used
        // for the live-row lookup.
        var schema = string.IsNullOrWhiteSpace(entry.SchemaName) ? "dbo" : entry.SchemaName;
        // Column metadata drives every decode. With no columns the switch below is skipped and
        // both value dictionaries stay empty.
        var columns = await new TransactionLogService(_connectionString)
            .GetTableColumnsAsync(databaseName, schema, entry.TableName, ct);

        var change = new RowChange
        {
            TransactionId = entry.TransactionId,
            RowId = entry.RowId,
            ChangeTime = entry.TransactionBeginTime,
            CurrentLsn = entry.CurrentLsn,
            TableName = entry.TableName,
            SchemaName = schema,
            Operation = entry.OperationDisplay,
            LoginName = entry.LoginName,
        };

        if (columns.Count > 0)
        {
            // An insert's RowLogContents0 is the new record and a delete's is the old one. An
            // operation not listed, or an insert, delete or modify record lacking the images its
            // case requires, leaves both dictionaries empty.
            switch (entry.Operation)
            {
                case "LOP_INSERT_ROWS" when detail.RowLogContents0 is { Length: > 0 }:
                    change.AfterValues = DecodeRecord(detail.RowLogContents0, columns);
                    break;
                case "LOP_DELETE_ROWS" when detail.RowLogContents0 is { Length: > 0 }:
                    change.BeforeValues = DecodeRecord(detail.RowLogContents0, columns);
                    break;
                case "LOP_MODIFY_ROW" when detail.RowLogContents0 != null && detail.RowLogContents1 != null:
                    await RebuildModifiedRowAsync(databaseName, schema, entry, detail, allEntries, columns, change, ct);
                    break;
                // This case reads no image: every column on both sides is set to the placeholder.
                case "LOP_MODIFY_COLUMNS":
                    foreach (var c in columns)
                        change.BeforeValues[c.ColumnName] = change.AfterValues[c.ColumnName] = ModifiedPlaceholder;
                    break;
            }
        }

        // A delete takes its key values from the before side because it has no after side; every
        // other operation uses the after side.
        var keyValues = entry.Operation == "LOP_DELETE_ROWS" ? change.BeforeValues : change.AfterValues;
        // Key columns whose value is missing or starts with '<' (the placeholder or partial bytes)
        // are left out. For example, key columns Id and Code holding 42 and the placeholder give
        // "Id=42".
        change.PrimaryKeyDisplay = string.Join(", ", ResolveKeyColumns(columns)
            .Where(k => keyValues.TryGetValue(k.ColumnName, out var v) && !(v is string s && s.StartsWith('<')))
            .Select(k => $"{k.ColumnName}={Display(keyValues[k.ColumnName])}"));

        // With no decoded values at all the diff list is empty. Otherwise there is one entry per
        // table column: null where a side lacks the column and "NULL" for DBNull.
        var diffs = change.BeforeValues.Count + change.AfterValues.Count == 0
            ? new List<ColumnChange>()
            : columns.Select(c => new ColumnChange
            {
                ColumnName = c.ColumnName, DataType = c.DataType,
                OldValue = Display(change.BeforeValues.GetValueOrDefault(c.ColumnName)),
                NewValue = Display(change.AfterValues.GetValueOrDefault(c.ColumnName)),
            }).ToList();

        return (change, diffs);
    }

    /// <summary>The row key: primary-key columns, else unique-key columns, else the identity column, else none.</summary>
    public static List<TableColumnInfo> ResolveKeyColumns(List<TableColumnInfo> columns)
    {
        // For example, a table with no primary or unique key and an identity column Id gives [Id].
        // Only the first identity column is taken, and with none the list is empty.
        var key = columns.Where(c => c.IsPrimaryKey).ToList();
        if (key.Count == 0) key = columns.Where(c => c.IsUniqueKey).ToList();
        return key.Count > 0 ? key : columns.Where(c => c.IsIdentity).Take(1).ToList();
    }

    // ── LOP_MODIFY_ROW rebuild ──

    /// <summary>RowLog Contents 0/1 hold the bytes before/after at [Offset in Row]. Finds the whole record
    /// as it was before this change — from the log, else from the live row — and decodes both sides.</summary>
    private async Task RebuildModifiedRowAsync(string databaseName, string schema, LogEntry entry, LogEntryDetail detail,
        List<LogEntry> allEntries, List<TableColumnInfo> columns, RowChange change, CancellationToken ct)
    {
        int offset = detail.OffsetInRow;
        byte[] before = detail.RowLogContents0!, after = detail.RowLogContents1!;
        string? status = null;

        // First choice is the record replayed from earlier log entries, accepted only if it holds
        // this record's before-bytes at the offset.
        var image = await ImageFromLogAsync(databaseName, entry, allEntries, ct);
        if (image == null || !Holds(image, offset, before))
        {
            // Fallback is to re-encode the live row. If it holds the after-bytes at the offset, it
            // is taken as the row this update left behind, and splicing in the before-bytes
            // rebuilds the prior record.
            var live = await ReadLiveRowAsync(databaseName, schema, entry, ct);
            var liveImage = live == null ? null : EncodeRecord(live, columns);
            // File:page:slot text, used only in the status messages.
            var where = $"{entry.FileId}:{entry.PageId}:{entry.SlotId}";
            // A missing live row, or one that no longer holds this update's after-bytes at the
            // offset, means neither side can be rebuilt.
            if (liveImage == null || !Holds(liveImage, offset, after))
            {
                status = liveImage == null
                    ? $"WARNING: row {where} not found by physloc lookup (deleted or moved since); modified values unknown."
                    : $"WARNING: live row {where} has changed since this update; modified values unknown.";
                // Keep what the live row shows; never guess the bytes the log does not hold.
                var values = liveImage == null ? new Dictionary<string, object>() : DecodeRecord(liveImage, columns);
                // With no live row, the layout comes from encoding an all-NULL row, so
                // fixed-column positions still follow the table's fixed sizes.
                var layout = Layout(liveImage ?? EncodeRecord(new Dictionary<string, object>(), columns), columns);
                // Any column whose byte range overlaps [offset, offset + longer image) gets the
                // placeholder. For example, offset 8 with 4 before-bytes and 6 after-bytes gives
                // end 14 and marks every column overlapping bytes 8 to 13.
                int end = offset + Math.Max(before.Length, after.Length);
                for (int i = 0; i < columns.Count; i++)
                    if (layout[i].Start < end && offset < layout[i].Start + layout[i].Length)
                        values[columns[i].ColumnName] = ModifiedPlaceholder;
                change.BeforeValues = values;
                // The after side is a copy plus a [LookupStatus] entry holding the warning. Diffs
                // iterate table columns only, so this key appears in AfterValues but not in the
                // diff list.
                change.AfterValues = new Dictionary<string, object>(values) { ["[LookupStatus]"] = status };
                return;
            }
            // For example, if the live record holds after-bytes 05 00 at offset 4 and the
            // before-bytes were 03 00, removing 2 bytes at 4 and inserting 03 00 gives the record
            // as it was before this update.
            image = Splice(liveImage, offset, after.Length, before);
            status = $"verified by physloc lookup ({where}): the live row holds the logged after-bytes.";
        }

        // The after side applies this record's own splice to the prior image, so columns outside
        // the changed range decode identically on both sides.
        change.BeforeValues = DecodeRecord(image, columns);
        change.AfterValues = DecodeRecord(Splice(image, offset, before.Length, after), columns);
        // A status is set only when the live-row path verified the image; an image replayed from
        // the log carries none.
        if (status != null)
            change.AfterValues["[LookupStatus]"] = status;
    }

    /// <summary>The row's record just before <paramref name="entry"/>: the newest earlier insert of the
    /// same row (file, page, slot) with the row's later modifications replayed in LSN order.</summary>
    private async Task<byte[]?> ImageFromLogAsync(string databaseName, LogEntry entry, List<LogEntry> allEntries, CancellationToken ct)
    {
        // History is the earlier entries for the same file, page, slot and table. Ordering them
        // relies on LSN text sorting ordinally in log order.
        var history = allEntries
            .Where(e => e.FileId == entry.FileId && e.PageId == entry.PageId && e.SlotId == entry.SlotId
                        && e.TableName == entry.TableName
                        && string.CompareOrdinal(e.CurrentLsn, entry.CurrentLsn) < 0)
            .OrderBy(e => e.CurrentLsn, StringComparer.Ordinal)
            .ToList();
        // Only the newest earlier insert counts. With none, null sends the caller to the live row.
        int insertIndex = history.FindLastIndex(e => e.Operation == "LOP_INSERT_ROWS");
        if (insertIndex < 0) return null;

        // Each replay step queries the log again by LSN, one round trip per entry.
        var image = (await GetEntryDetailAsync(databaseName, history[insertIndex].CurrentLsn, history[insertIndex].SourceFilePath, ct)).RowLogContents0;
        // Only LOP_MODIFY_ROW entries after that insert are replayed, and other operations in
        // between are skipped. A step whose before-bytes do not match the current image, or whose
        // after-image is missing, abandons the replay with null.
        foreach (var e in history.Skip(insertIndex + 1).Where(e => e.Operation == "LOP_MODIFY_ROW"))
        {
            var d = await GetEntryDetailAsync(databaseName, e.CurrentLsn, e.SourceFilePath, ct);
            if (image == null || d.RowLogContents1 == null || !Holds(image, d.OffsetInRow, d.RowLogContents0))
                return null;
            image = Splice(image, d.OffsetInRow, d.RowLogContents0!.Length, d.RowLogContents1);
        }
        return image;
    }

    /// <summary>
    /// Looks up the current row by %%physloc%%. Returns the column values keyed case-insensitively,
    /// or null when no row sits at that location.
    /// </summary>
    private async Task<Dictionary<string, object>?> ReadLiveRowAsync(string databaseName, string schema, LogEntry entry, CancellationToken ct)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);

        var sql = $"USE [{EscapeBrackets(databaseName)}]; SELECT * FROM [{EscapeBrackets(schema)}].[{EscapeBrackets(entry.TableName)}] WHERE %%physloc%% = @physloc";
        await using var cmd = new SqlCommand(sql, conn);
        // Locator layout is page id in bytes 0 to 3, file id in 4 to 5 and slot in 6 to 7, each
        // little-endian. For example, file 1, page 312, slot 3 gives 38 01 00 00 01 00 03 00.
        var physloc = new byte[8];
        WriteLe(physloc, 0, 4, entry.PageId);
        WriteLe(physloc, 4, 2, entry.FileId);
        WriteLe(physloc, 6, 2, entry.SlotId);
        cmd.Parameters.Add("@physloc", SqlDbType.VarBinary, 8).Value = physloc;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++)
            row[reader.GetName(i)] = reader.GetValue(i);
        return row;
    }

    /// <summary>
    /// True only when the bytes lie wholly inside the record at the offset and match exactly. A
    /// null or out-of-range slice yields false rather than an exception.
    /// </summary>
    private static bool Holds(byte[] record, int offset, byte[]? bytes) =>
        bytes != null && offset >= 0 && offset + bytes.Length <= record.Length
        && record.AsSpan(offset, bytes.Length).SequenceEqual(bytes);

    /// <summary>Replaces <paramref name="removeLength"/> bytes at <paramref name="offset"/> with <paramref name="insert"/>.</summary>
    private static byte[] Splice(byte[] record, int offset, int removeLength, byte[] insert)
    {
        // For example, a 10-byte record at offset 4, removing 2 bytes and inserting 3, gives 11
        // bytes: the old bytes 0 to 3, the 3 new bytes, then the old bytes 6 to 9.
        var result = new byte[record.Length - removeLength + insert.Length];
        record.AsSpan(0, offset).CopyTo(result);
        insert.CopyTo(result, offset);
        record.AsSpan(offset + removeLength).CopyTo(result.AsSpan(offset + insert.Length));
        return result;
    }

    // ── Record format ──

    /// <summary>Where one column's bytes sit in a record (bit columns: the shared byte and the bit in it).</summary>
    private readonly record struct ColumnSlot(int Start, int Length, int Bit, bool IsNull, bool IsPointer);

    /// <summary>Bytes of a fixed-length column; 0 for bit (packed); -1 for variable-length types.</summary>
    private static int FixedSize(TableColumnInfo c) => c.DataType.ToLowerInvariant() switch
    {
        "bit" => 0,
        "tinyint" => 1,
        "smallint" => 2,
        "int" or "real" or "smallmoney" or "smalldatetime" => 4,
        "bigint" or "float" or "money" or "datetime" or "timestamp" or "rowversion" => 8,
        "date" => 3,
        "time" => TimeSize(c.Scale),
        "datetime2" => TimeSize(c.Scale) + 3,
        "datetimeoffset" => TimeSize(c.Scale) + 5,
        "uniqueidentifier" => 16,
        "decimal" or "numeric" => c.Precision <= 9 ? 5 : c.Precision <= 19 ? 9 : c.Precision <= 28 ? 13 : 17,
        "char" or "binary" => c.MaxLength,
        "nchar" => 2 * c.MaxLength,
        _ => -1,
    };

    /// <summary>
    /// Storage bytes of time(n): scale 0 to 2 gives 3, 3 to 4 gives 4, and 5 to 7 gives 5.
    /// Datetime2 and datetimeoffset add 3 and 5 bytes to this.
    /// </summary>
    private static int TimeSize(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    /// <summary>
    /// Maps each column to its bytes. Bytes 2 to 3 give where the fixed part ends, which is where
    /// the column count starts. The NULL bitmap follows when status bit 0x10 is set, then the
    /// variable-column count and end offsets when 0x20 is set.
    /// </summary>
    private static ColumnSlot[] Layout(byte[] rec, List<TableColumnInfo> columns)
    {
        // Rejects records too short for the 4-byte header, or whose fixed-part end plus the 2-byte
        // column count runs past the record.
        if (rec.Length < 4 || ReadLe(rec, 2, 2) + 2 > rec.Length)
            throw new InvalidDataException($"Row image of {rec.Length} bytes is not a FixedVar record.");

        int fixedEnd = (int)ReadLe(rec, 2, 2);
        int count = (int)ReadLe(rec, fixedEnd, 2);
        bool hasBitmap = (rec[0] & 0x10) != 0;
        int bitmapAt = fixedEnd + 2;
        // For example, a fixed part ending at 12 with 10 columns puts the count at 12 to 13, a
        // bitmap of (10+7)/8 = 2 bytes at 14 to 15, and the variable count at 16.
        int varAt = bitmapAt + (hasBitmap ? (count + 7) / 8 : 0);
        int varCount = (rec[0] & 0x20) != 0 ? (int)ReadLe(rec, varAt, 2) : 0;
        int varEnd = varAt + 2 + 2 * varCount;

        var slots = new ColumnSlot[columns.Count];
        // Fixed data starts after the 4-byte header. Setting bit to 8 forces a new shared byte at
        // the first bit column, and v counts the variable offsets consumed.
        int pos = 4, bitByte = 0, bit = 8, v = 0;
        // Variable columns past the stored variable count are the trailing ones a record may omit;
        // they get zero-length slots at the last end offset.
        for (int i = 0; i < columns.Count; i++)
        {
            // Columns at or past the record's stored column count are NULL, as are columns whose
            // bitmap bit is set.
            bool isNull = i >= count || (hasBitmap && (rec[bitmapAt + i / 8] >> (i % 8) & 1) == 1);
            int size = FixedSize(columns[i]);
            if (size == 0)
            {
                // Bit columns share one byte, allocated at the first bit column's position, until
                // eight bits are used, wherever those columns sit in the list.
                if (bit == 8) { bitByte = pos++; bit = 0; }
                slots[i] = new ColumnSlot(bitByte, 1, bit++, isNull, false);
            }
            else if (size > 0)
            {
                slots[i] = new ColumnSlot(pos, size, -1, isNull, false);
                pos += size;
            }
            else if (v < varCount)
            {
                // Each entry holds the column's end offset, and its start is the previous end,
                // beginning right after the offset array. The high bit sets IsPointer and is
                // masked off: raw 0x8034 gives end 0x34 with the pointer flag.
                int raw = (int)ReadLe(rec, varAt + 2 + 2 * v++, 2);
                int end = raw & 0x7FFF;
                slots[i] = new ColumnSlot(varEnd, end - varEnd, -1, isNull, (raw & 0x8000) != 0);
                varEnd = end;
            }
            else
                slots[i] = new ColumnSlot(varEnd, 0, -1, isNull, false);
        }
        return slots;
    }

    /// <summary>Decodes a FixedVar record: NULL as DBNull, bit as bool, everything else as invariant text.</summary>
    private static Dictionary<string, object> DecodeRecord(byte[] rec, List<TableColumnInfo> columns)
    {
        var slots = Layout(rec, columns);
        var values = new Dictionary<string, object>();
        for (int i = 0; i < columns.Count; i++)
        {
            var s = slots[i];
            // Checks run in order: NULL first, then pointer slots as partial hex, bit slots as
            // bool, and everything else by data type.
            values[columns[i].ColumnName] = s.IsNull ? DBNull.Value
                : s.IsPointer ? Partial(rec.AsSpan(s.Start, s.Length))
                : s.Bit >= 0 ? (rec[s.Start] >> s.Bit & 1) == 1
                : DecodeValue(columns[i], rec, s.Start, s.Length);
        }
        return values;
    }

    /// <summary>
    /// Reads one non-NULL, non-bit value from its slot and returns invariant text. Integers are
    /// read little-endian and cast to their signed width, so smallint bytes FE FF read as 65534 and
    /// become -2.
    /// </summary>
    private static object DecodeValue(TableColumnInfo c, byte[] r, int at, int len)
    {
        // Money and smallmoney are integers scaled by 10,000, so raw 123450000 gives 12345.0000.
        // Decimal is a sign byte, where 0 means negative, followed by the unsigned unscaled
        // magnitude.
        var data = r.AsSpan(at, len);
        // Smalldatetime stores minutes, then days since 1900-01-01. Datetime stores 1/300-second
        // ticks, then days, so 300 ticks give 1000 ms. Date counts days from 0001-01-01.
        // Datetimeoffset stores UTC, then a signed minute offset in its last two bytes, so 60
        // shows +01:00. Char and nchar lose their trailing pad spaces, while varchar and nvarchar
        // keep theirs.
        return c.DataType.ToLowerInvariant() switch
        {
            "tinyint" => r[at].ToString(Inv),
            "smallint" => ((short)ReadLe(r, at, 2)).ToString(Inv),
            "int" => ((int)ReadLe(r, at, 4)).ToString(Inv),
            "bigint" => ReadLe(r, at, 8).ToString(Inv),
            "real" => BitConverter.Int32BitsToSingle((int)ReadLe(r, at, 4)).ToString(Inv),
            "float" => BitConverter.Int64BitsToDouble(ReadLe(r, at, 8)).ToString(Inv),
            "smallmoney" => ((int)ReadLe(r, at, 4) / 10000m).ToString("0.0000", Inv),
            "money" => (ReadLe(r, at, 8) / 10000m).ToString("0.0000", Inv),
            "decimal" or "numeric" => DecimalText(r[at] == 0, new BigInteger(data[1..], isUnsigned: true), c.Scale),
            "smalldatetime" => SqlEpoch.AddDays(ReadLe(r, at + 2, 2)).AddMinutes(ReadLe(r, at, 2)).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            "datetime" => SqlEpoch.AddDays((int)ReadLe(r, at + 4, 4))
                .AddMilliseconds(Math.Round((int)ReadLe(r, at, 4) / 0.3)).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            "date" => DateTime.MinValue.AddDays(ReadLe(r, at, 3)).ToString("yyyy-MM-dd", Inv),
            "time" => new DateTime(ReadTime(r, at, c.Scale)).ToString("HH:mm:ss" + Fraction(c.Scale), Inv),
            "datetime2" => ReadDateTime2(r, at, c.Scale).ToString("yyyy-MM-dd HH:mm:ss" + Fraction(c.Scale), Inv),
            "datetimeoffset" => new DateTimeOffset(ReadDateTime2(r, at, c.Scale), TimeSpan.Zero)
                .ToOffset(TimeSpan.FromMinutes((short)ReadLe(r, at + len - 2, 2)))
                .ToString("yyyy-MM-dd HH:mm:ss" + Fraction(c.Scale) + " zzz", Inv),
            "uniqueidentifier" => new Guid(data).ToString().ToUpperInvariant(),
            "char" => Encoding.Latin1.GetString(data).TrimEnd(' '),
            "varchar" => Encoding.Latin1.GetString(data),
            "nchar" => Encoding.Unicode.GetString(data).TrimEnd(' '),
            "nvarchar" => Encoding.Unicode.GetString(data),
            // Kept out of the row or not stored as text: only the raw bytes are known.
            "text" or "ntext" or "image" or "xml" or "sql_variant" => Partial(data),
            _ => "0x" + Convert.ToHexString(data), // binary, varbinary, timestamp, hierarchyid, spatial
        };
    }

    /// <summary>
    /// The text starts with '&lt;', so these values are dropped from key displays.
    /// </summary>
    private static string Partial(ReadOnlySpan<byte> data) => $"<partial bytes: 0x{Convert.ToHexString(data)}>";

    /// <summary>
    /// Scale 3 gives ".fff"; scale 0 gives no fraction.
    /// </summary>
    private static string Fraction(int scale) => scale > 0 ? "." + new string('f', scale) : "";

    /// <summary>time(n) is a count of 10^-n second units since midnight; returns 100-ns ticks.</summary>
    private static long ReadTime(byte[] r, int at, int scale) =>
        ReadLe(r, at, TimeSize(scale)) * (long)Math.Pow(10, 7 - scale);

    /// <summary>datetime2 / datetimeoffset (UTC): time(n), then 3 bytes of days since 0001-01-01.</summary>
    private static DateTime ReadDateTime2(byte[] r, int at, int scale) =>
        DateTime.MinValue.AddDays(ReadLe(r, at + TimeSize(scale), 3)).AddTicks(ReadTime(r, at, scale));

    /// <summary>
    /// For example, unscaled 12345 at scale 2 becomes "123.45", and unscaled 5 at scale 3 pads to
    /// "0005" and becomes "0.005".
    /// </summary>
    private static string DecimalText(bool negative, BigInteger unscaled, int scale)
    {
        var digits = unscaled.ToString(Inv).PadLeft(scale + 1, '0');
        var text = scale > 0 ? digits[..^scale] + "." + digits[^scale..] : digits;
        return negative ? "-" + text : text;
    }

    /// <summary>Encodes column values (CLR-typed, or text as a server returns it) into a FixedVar record
    /// laid out like SQL Server's: NULL bitmap always, trailing NULL variable columns left out.</summary>
    private static byte[] EncodeRecord(IReadOnlyDictionary<string, object> values, List<TableColumnInfo> columns)
    {
        // Fixed values and shared bit bytes go to fixedPart in column order, and variable values
        // (null for NULL) go to varData. The header and offsets are written once both are
        // complete.
        var fixedPart = new List<byte>();
        var bitmap = new byte[(columns.Count + 7) / 8];
        var varData = new List<(byte[] Data, bool Pointer)?>();
        int bitByte = 0, bit = 8;

        for (int i = 0; i < columns.Count; i++)
        {
            var c = columns[i];
            values.TryGetValue(c.ColumnName, out var v);
            bool isNull = v is null or DBNull;
            // Every column gets a bitmap bit, matching how Layout reads a record with status bit
            // 0x10.
            if (isNull) bitmap[i / 8] |= (byte)(1 << (i % 8));

            int size = FixedSize(c);
            if (size == 0)
            {
                if (bit == 8) { bitByte = fixedPart.Count; fixedPart.Add(0); bit = 0; }
                // A non-bool value counts as true only when its text is 1, True or true.
                if (!isNull && (v is bool b ? b : Text(v!) is "1" or "True" or "true"))
                    fixedPart[bitByte] |= (byte)(1 << bit);
                bit++;
            }
            else if (size > 0)
                fixedPart.AddRange(isNull ? new byte[size] : EncodeFixed(c, v!, size));
            else
                varData.Add(isNull ? null : EncodeVariable(c, v!));
        }

        // For example, variable values [A, NULL, B, NULL] give varCount 3. The middle NULL keeps a
        // zero-length entry so the offsets after it stay in place.
        int varCount = varData.FindLastIndex(d => d != null) + 1;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The status byte is 0x10 for the bitmap plus 0x20 when there is a variable section. A
        // zero byte follows, then the fixed part's end offset: the 4-byte header plus the fixed
        // bytes.
        w.Write((byte)(varCount > 0 ? 0x30 : 0x10));
        w.Write((byte)0);
        w.Write((ushort)(4 + fixedPart.Count));
        w.Write(fixedPart.ToArray());
        // The column count and bitmap sit right after the fixed part, where Layout reads them.
        w.Write((ushort)columns.Count);
        w.Write(bitmap);
        if (varCount > 0)
        {
            w.Write((ushort)varCount);
            // Offsets are end positions from the record start, and the first data byte follows the
            // 2-byte entries. For example, at position 20 with two variable columns, data starts
            // at 24, and lengths 3 and 5 give ends 27 and 32. Pointer entries carry 0x8000.
            int end = (int)ms.Position + 2 * varCount;
            foreach (var d in varData.Take(varCount))
            {
                end += d?.Data.Length ?? 0;
                w.Write((ushort)(end | (d?.Pointer == true ? 0x8000 : 0)));
            }
            foreach (var d in varData.Take(varCount))
                w.Write(d?.Data ?? Array.Empty<byte>());
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Writes one non-NULL fixed value into size bytes, in the layout DecodeValue reads. It accepts
    /// CLR values or their invariant text through Convert and Parse.
    /// </summary>
    private static byte[] EncodeFixed(TableColumnInfo c, object v, int size)
    {
        var b = new byte[size];
        switch (c.DataType.ToLowerInvariant())
        {
            case "tinyint": b[0] = Convert.ToByte(v, Inv); break;
            case "smallint": WriteLe(b, 0, 2, Convert.ToInt16(v, Inv)); break;
            case "int": WriteLe(b, 0, 4, Convert.ToInt32(v, Inv)); break;
            case "bigint": WriteLe(b, 0, 8, Convert.ToInt64(v, Inv)); break;
            case "real": WriteLe(b, 0, 4, BitConverter.SingleToInt32Bits(Convert.ToSingle(v, Inv))); break;
            case "float": WriteLe(b, 0, 8, BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, Inv))); break;
            // Money values are multiplied by 10,000 and truncated to long.
            case "smallmoney": WriteLe(b, 0, 4, (long)(Convert.ToDecimal(v, Inv) * 10000m)); break;
            case "money": WriteLe(b, 0, 8, (long)(Convert.ToDecimal(v, Inv) * 10000m)); break;
            // The digits are rebuilt as text. For example, "-12.3" at scale 2 gives sign byte 0
            // and magnitude 1230. Fraction digits beyond the scale are cut, not rounded.
            case "decimal" or "numeric":
                var s = Text(v).Trim();
                var parts = s.TrimStart('-', '+').Split('.');
                var fraction = (parts.Length > 1 ? parts[1] : "").PadRight(c.Scale, '0')[..c.Scale];
                b[0] = (byte)(s.StartsWith('-') ? 0 : 1);
                BigInteger.Parse(parts[0] + fraction, Inv).TryWriteBytes(b.AsSpan(1), out _, isUnsigned: true);
                break;
            case "smalldatetime":
                var sd = ToDateTime(v);
                WriteLe(b, 0, 2, (long)sd.TimeOfDay.TotalMinutes);
                WriteLe(b, 2, 2, (sd.Date - SqlEpoch).Days);
                break;
            case "datetime":
                var dt = ToDateTime(v);
                // Milliseconds times 0.3 give 1/300-second ticks, so 1000 ms becomes 300.
                WriteLe(b, 0, 4, (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                WriteLe(b, 4, 4, (dt.Date - SqlEpoch).Days);
                break;
            case "date": WriteLe(b, 0, 3, ToDateTime(v).Date.Ticks / TimeSpan.TicksPerDay); break;
            case "time":
                WriteTime(b, 0, v is TimeSpan ts ? ts.Ticks : TimeSpan.Parse(Text(v), Inv).Ticks, c.Scale);
                break;
            case "datetime2": WriteDateTime2(b, ToDateTime(v), c.Scale); break;
            case "datetimeoffset":
                // The value is stored as UTC plus its offset in minutes, the pair DecodeValue
                // turns back into local text.
                var dto = v as DateTimeOffset? ?? DateTimeOffset.Parse(Text(v), Inv);
                WriteDateTime2(b, dto.UtcDateTime, c.Scale);
                WriteLe(b, size - 2, 2, (long)dto.Offset.TotalMinutes);
                break;
            case "uniqueidentifier": (v as Guid? ?? Guid.Parse(Text(v))).ToByteArray().CopyTo(b, 0); break;
            // Char is space-padded with 0x20. Nchar is padded with spaces by PadRight before
            // encoding, and any leftover bytes are zero.
            case "char": Pad(Encoding.Latin1.GetBytes(Text(v)), b, 0x20); break;
            case "nchar": Pad(Encoding.Unicode.GetBytes(Text(v).PadRight(c.MaxLength)), b, 0); break;
            // Binary and timestamp values are zero-filled after their bytes.
            default: Pad(ToBytes(v), b, 0); break; // binary, timestamp
        }
        return b;
    }

    /// <summary>
    /// Varchar and nvarchar become Latin-1 and UTF-16 bytes; other variable types go through
    /// ToBytes.
    /// </summary>
    private static (byte[] Data, bool Pointer) EncodeVariable(TableColumnInfo c, object v) => c.DataType.ToLowerInvariant() switch
    {
        "varchar" => (Encoding.Latin1.GetBytes(Text(v)), false),
        "nvarchar" => (Encoding.Unicode.GetBytes(Text(v)), false),
        // Their in-row form can't be rebuilt from the value: mark as a pointer so it decodes as partial.
        "text" or "ntext" or "image" or "xml" or "sql_variant" => (Array.Empty<byte>(), true),
        _ => (ToBytes(v), false),
    };

    /// <summary>
    /// A null value becomes empty text.
    /// </summary>
    private static string Text(object v) => Convert.ToString(v, Inv) ?? "";

    private static DateTime ToDateTime(object v) => v as DateTime? ?? DateTime.Parse(Text(v), Inv);

    /// <summary>
    /// Accepts a byte array, or hex text with or without a 0x prefix.
    /// </summary>
    private static byte[] ToBytes(object v) => v as byte[] ?? Convert.FromHexString(Text(v).Replace("0x", "", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fills the target with the filler first, then copies as much of the source as fits, so long
    /// values are cut and short ones padded.
    /// </summary>
    private static void Pad(byte[] source, byte[] target, byte filler)
    {
        Array.Fill(target, filler);
        source.AsSpan(0, Math.Min(source.Length, target.Length)).CopyTo(target);
    }

    /// <summary>
    /// Converts 100-ns ticks to 10^-scale units. At scale 3 the divisor is 10^4, so one second
    /// (10,000,000 ticks) becomes 1000.
    /// </summary>
    private static void WriteTime(byte[] b, int at, long ticks, int scale) =>
        WriteLe(b, at, TimeSize(scale), ticks / (long)Math.Pow(10, 7 - scale));

    /// <summary>
    /// Writes the time first, then a 3-byte day count, always starting at byte 0 of the buffer.
    /// </summary>
    private static void WriteDateTime2(byte[] b, DateTime dt, int scale)
    {
        WriteTime(b, 0, dt.TimeOfDay.Ticks, scale);
        WriteLe(b, TimeSize(scale), 3, dt.Date.Ticks / TimeSpan.TicksPerDay);
    }

    /// <summary>
    /// For example, bytes 34 12 read as 0x1234 = 4660. An 8-byte read fills the long, so bigint
    /// comes back signed.
    /// </summary>
    private static long ReadLe(byte[] r, int at, int length)
    {
        long v = 0;
        for (int i = length - 1; i >= 0; i--)
            v = v << 8 | r[at + i];
        return v; // unsigned; callers cast to short/int for signed values
    }

    /// <summary>
    /// Writes the low bytes of value little-endian and drops higher bits. Negative values give
    /// two's-complement bytes, so -2 over 2 bytes becomes FE FF.
    /// </summary>
    private static void WriteLe(byte[] b, int at, int length, long value)
    {
        for (int i = 0; i < length; i++)
            b[at + i] = (byte)(value >> (8 * i));
    }

    /// <summary>
    /// Null stays null, so an absent value shows differently from SQL NULL, which displays as
    /// "NULL".
    /// </summary>
    private static string? Display(object? v) => v switch
    {
        null => null,
        DBNull => "NULL",
        _ => Convert.ToString(v, Inv),
    };

    /// <summary>
    /// Doubles ']' so a name stays inside its [...] quoting: a]b becomes [a]]b].
    /// </summary>
    private static string EscapeBrackets(string name) => name.Replace("]", "]]");
}
