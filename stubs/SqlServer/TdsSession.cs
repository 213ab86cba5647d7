// Stand-in for SQL Server for the connector's runs and tests: it speaks just enough TDS on 127.0.0.1
// for Microsoft.Data.SqlClient and EF Core's SqlServer provider. This file answers one connection:
// pre-login without encryption, login, the SELECT batch and the DELETE through sp_executesql that
// StoredTables.cs serves, other SQL batches and RPCs as done with no rows, transaction manager
// requests, SqlBulkCopy's metadata query and bulk load (its rows counted by destination), and attention.
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIns.SqlServer;

/// <summary>
/// Answers one TDS connection in a loop: each message is gathered across packets, answered by its
/// packet type into a TdsWriter, and sent back cut to the packet size set at login. State carries
/// between messages, so order matters: CREATE TABLE text in a batch feeds SqlBulkCopy's later
/// metadata query, and an INSERT BULK batch names the table the next bulk load is counted against.
/// Column pairs a name with the TYPE_INFO bytes written into COLMETADATA.
/// </summary>
internal sealed record Column(string Name, byte[] TypeInfo);

internal sealed class TdsSession(Stream stream, StoredTables storedTables)
{
    // LCID 0x0409 with the flags and sort id of SQL_Latin1_General_CP1_CI_AS.
    internal static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private static readonly byte[] IntN = [0x26, 4];
    private static readonly byte[] SysName = [0xE7, 0x00, 0x01, .. Collation];
    private static readonly byte[] Text = [0xE7, 0x40, 0x1F, .. Collation]; // nvarchar(4000)
    private static readonly Regex TableCollations = new(@"sp_tablecollations_\w+\s+N'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
    private static readonly Regex InsertBulk = new($@"^\s*insert\s+bulk\s+({TableShapes.Name}(?:\s*\.\s*{TableShapes.Name})*)", RegexOptions.IgnoreCase);

    private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    private readonly Dictionary<string, List<Column>> tables = new(StringComparer.OrdinalIgnoreCase);
    private int packetSize = 4096;
    private long transaction, lastTransaction;
    private string bulkTable = "";
    private byte packetId;

    public void Run()
    {
        while (true)
        {
            var (type, ignore, body) = ReadMessage();
            if (ignore) continue; // the client abandoned this message; its attention follows
            var w = new TdsWriter();
            switch (type)
            {
                // Always replies ENCRYPT_NOT_SUP, so no TLS is ever set up, where SQL Server would
                // negotiate encryption when the client asks for it.
                case 0x12: PreLogin(w); break;
                case 0x10: Login(body, w); break;
                case 0x01: Batch(Encoding.Unicode.GetString(body.AsSpan(SkipHeaders(body))), w); break;
                case 0x03: Rpc(body, w); break;
                case 0x0E: TransactionRequest(body, w); break;
                // Bulk load rows are only counted by destination and never stored, unlike SQL
                // Server, which inserts them into the table.
                case 0x07: w.Done(0xFD, DoneCount, storedTables.Loaded(bulkTable, CountBulkRows(body))); break;
                case 0x06: w.Done(0xFD, DoneAttention, 0); break;
                default: throw new InvalidDataException($"TDS packet type {type} is not handled.");
            }
            Send(w.ToArray());
        }
    }

    private (byte Type, bool Ignore, byte[] Body) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        bool ignore = false;
        while (true)
        {
            stream.ReadExactly(header); // end of stream throws, which closes the connection
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new InvalidDataException("Bad TDS packet length.");
            var payload = new byte[length - 8];
            stream.ReadExactly(payload);
            body.Write(payload);
            ignore |= (header[1] & 0x02) != 0;
            if ((header[1] & 0x01) != 0) return (header[0], ignore, body.ToArray());
        }
    }

    private void Send(byte[] data)
    {
        int offset = 0;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = 0x04; // tabular result
            packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            packet[5] = 51; // spid
            packet[6] = ++packetId;
            data.AsSpan(offset, n).CopyTo(packet.AsSpan(8));
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    // SQL batch, RPC and transaction manager requests start with ALL_HEADERS, whose first DWORD is its length.
    private static int SkipHeaders(byte[] body)
    {
        int length = BinaryPrimitives.ReadInt32LittleEndian(body);
        if (length < 4 || length > body.Length) throw new InvalidDataException("Bad ALL_HEADERS.");
        return length;
    }

    private static void PreLogin(TdsWriter w)
    {
        // Options VERSION (6 bytes) and ENCRYPTION (1 byte: ENCRYPT_NOT_SUP), then the terminator.
        w.U8(0x00).U16BE(11).U16BE(6).U8(0x01).U16BE(17).U16BE(1).U8(0xFF);
        w.Bytes([16, 0, 0x10, 0x00, 0, 0]).U8(0x02);
    }

    /// <summary>
    /// Any credentials and any database name are accepted here, where SQL Server would check the
    /// login and reject an unknown database.
    /// </summary>
    private void Login(byte[] body, TdsWriter w)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(8));
        int dbAt = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(68)), dbLength = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(70));
        string database = dbLength > 0 ? Encoding.Unicode.GetString(body, dbAt, dbLength * 2) : "master";
        w.EnvChange(1, database, "master").EnvChange(7, Collation, []).EnvChange(2, "us_english", "");
        w.Token(0xAD, new TdsWriter().U8(1).Bytes([0x74, 0, 0, 4]).BVarChar("Microsoft SQL Server").Bytes([16, 0, 0x10, 0x00]));
        int size = requested == 0 ? 4096 : Math.Clamp(requested, 512, 32767);
        w.EnvChange(4, size.ToString(), "4096").Done(0xFD, 0, 0);
        packetSize = size;
    }

    private void Batch(string sql, TdsWriter w)
    {
        TableShapes.Learn(sql, tables);
        if (InsertBulk.Match(sql) is { Success: true } bulk) bulkTable = TableShapes.LastPart(bulk.Groups[1].Value); // the next bulk load's destination
        if (storedTables.TrySelect(sql, out var names, out var rows))
        {
            // Every selected column goes out as nvarchar(4000) holding text, where SQL Server
            // would send each column with its own type.
            w.ColMetadata(names.Select(o => new Column(o, Text)).ToList());
            foreach (var row in rows)
            {
                w.U8(0xD1);
                foreach (var value in row)
                {
                    var bytes = value is null ? null : Encoding.Unicode.GetBytes(value);
                    if (bytes is null) w.U16(0xFFFF);
                    else w.U16(bytes.Length).Bytes(bytes);
                }
            }

            w.Done(0xFD, DoneCount, rows.Count);
            return;
        }

        var match = TableCollations.Match(sql);
        if (!match.Success)
        {
            // Any other batch is acknowledged as done with no rows and no error without being run,
            // where SQL Server would execute it or report its errors.
            w.Done(0xFD, 0, 0);
            return;
        }
        // SqlBulkCopy's look at the destination: @@TRANCOUNT, the table's columns (FMTONLY), the output of
        // sp_tablecollations_100 (one row per column, NULL collation) and, in newer clients, column aliases.
        string name = TableShapes.LastPart(match.Groups[1].Value.Replace("''", "'"));
        if (!tables.TryGetValue(name, out var columns))
        {
            w.Token(0xAA, new TdsWriter().U32(208).U8(1).U8(16).UsVarChar($"Invalid object name '{name}'.")
                .BVarChar("standin").BVarChar("").U32(1));
            w.Done(0xFD, DoneError, 0);
            return;
        }
        bool aliases = sql.Contains("#Column_Aliases", StringComparison.OrdinalIgnoreCase);
        w.ColMetadata([new("", IntN)]).U8(0xD1).U8(4).U32(transaction != 0 ? 1 : 0).Done(0xFD, DoneMore | DoneCount, 1);
        w.ColMetadata(columns).Done(0xFD, DoneMore | DoneCount, 0);
        w.ColMetadata([new("colid", IntN), new("name", SysName), new("tds_collation_100", [0xA5, 5, 0]), new("collation_100", SysName)]);
        for (int i = 0; i < columns.Count; i++)
        {
            var bytes = Encoding.Unicode.GetBytes(columns[i].Name);
            w.U8(0xD1).U8(4).U32(i + 1).U16(bytes.Length).Bytes(bytes).U16(0xFFFF).U16(0xFFFF);
        }
        w.Done(0xFD, (aliases ? DoneMore : 0) | DoneCount, columns.Count);
        if (aliases) w.ColMetadata([new("Canonical_Column_Name", SysName), new("Aliased_Column_Name", SysName)]).Done(0xFD, DoneCount, 0);
    }

    // sp_executesql of a DELETE on a kept table removes its rows and counts them; every RPC ends with
    // RETURNSTATUS 0 and DONEPROC.
    private void Rpc(byte[] body, TdsWriter w)
    {
        if (ExecuteSql(body) is { } call && storedTables.TryDelete(call.Sql, call.Parameters, out int count))
        {
            w.Done(0xFF, DoneMore | DoneCount, count);
        }

        // Procedures other than such a DELETE are not run at all, yet still report return status
        // 0.
        w.U8(0x79).U32(0).Done(0xFE, 0, 0);
    }

    // The statement and the values by name of an sp_executesql call whose parameters are all nvarchar;
    // null for any other RPC.
    private static (string Sql, Dictionary<string, string?> Parameters)? ExecuteSql(byte[] b)
    {
        try
        {
            int p = SkipHeaders(b);
            if (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)) != 0xFFFF || BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 2)) != 10) return null;
            p += 6; // procedure id, option flags
            string? sql = null;
            var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            while (p < b.Length)
            {
                string name = Encoding.Unicode.GetString(b, p + 1, b[p] * 2);
                p += 2 + b[p] * 2; // name, status flags
                if (b[p] != 0xE7) return null;
                bool plp = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 1)) == 0xFFFF;
                p += 8; // type, maximum length, collation
                string? value = null;
                if (plp && BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(p)) != ulong.MaxValue)
                {
                    var text = new MemoryStream();
                    p += 8;
                    for (int chunk; (chunk = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p))) != 0; p += 4 + chunk) text.Write(b, p + 4, chunk);
                    p += 4; // terminator
                    value = Encoding.Unicode.GetString(text.ToArray());
                }
                else if (plp)
                {
                    p += 8; // NULL
                }
                else
                {
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(b, p + 2, length);
                    p += 2 + (length == 0xFFFF ? 0 : length);
                }

                if (sql is null) sql = value ?? string.Empty;
                else parameters[name] = value;
            }

            return sql is null ? null : (sql, parameters);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    private void TransactionRequest(byte[] body, TdsWriter w)
    {
        int at = SkipHeaders(body);
        int request = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at));
        if (request == 5) // begin: the client takes the new transaction descriptor from ENVCHANGE 8
        {
            transaction = ++lastTransaction;
            w.EnvChange(8, BitConverter.GetBytes(transaction), []);
        }
        else if (request == 7 || (request == 8 && body[at + 2] == 0)) // commit, or rollback without a savepoint name
        {
            w.EnvChange(request == 7 ? 9 : 10, [], BitConverter.GetBytes(transaction));
            transaction = 0;
        }
        // Save, promote and rollback to a savepoint are acknowledged without any effect, where SQL
        // Server would record the savepoint, undo work back to it or promote the transaction.
        w.Done(0xFD, 0, 0); // save, promote and the rest: acknowledged
    }

    // Reads the COLMETADATA and ROW tokens of a bulk load to count its rows; 0 for anything unexpected.
    private static long CountBulkRows(byte[] b)
    {
        try
        {
            if (b[0] != 0x81) return 0;
            int p = 3, count = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(1));
            var kinds = new int[count]; // 1: byte length, 2: ushort length, 3: partially length-prefixed
            for (int i = 0; i < count; i++)
            {
                p += 6; // user type, flags
                byte type = b[p++];
                switch (type)
                {
                    case 0x26 or 0x68 or 0x24 or 0x6D or 0x6E or 0x6F or 0x29 or 0x2A or 0x2B: p++; kinds[i] = 1; break;
                    case 0x28: kinds[i] = 1; break;
                    case 0x6A or 0x6C: p += 3; kinds[i] = 1; break;
                    case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
                        kinds[i] = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p)) == 0xFFFF ? 3 : 2;
                        p += type is 0xA5 or 0xAD ? 2 : 7;
                        break;
                    default: return 0;
                }
                p += 1 + b[p] * 2; // column name
            }
            long rows = 0;
            for (; b[p] == 0xD1; rows++)
            {
                p++;
                foreach (int kind in kinds)
                {
                    if (kind == 1)
                    {
                        p += 1 + b[p];
                        continue;
                    }
                    if (kind == 2)
                    {
                        int length = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
                        p += 2 + (length == 0xFFFF ? 0 : length); // 0xFFFF is NULL
                        continue;
                    }
                    bool isNull = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(p)) == ulong.MaxValue;
                    p += 8;
                    for (int chunk; !isNull && (chunk = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(p))) != 0; ) p += 4 + chunk;
                    if (!isNull) p += 4; // terminator
                }
            }
            return rows;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return 0;
        }
    }
}

internal sealed class TdsWriter
{
    private readonly MemoryStream m = new();

    public byte[] ToArray() => m.ToArray();
    public TdsWriter U8(int v) { m.WriteByte((byte)v); return this; }
    public TdsWriter Bytes(ReadOnlySpan<byte> b) { m.Write(b); return this; }
    public TdsWriter U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); return Bytes(b); }
    public TdsWriter U16BE(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); return Bytes(b); }
    public TdsWriter U32(long v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)v); return Bytes(b); }
    public TdsWriter U64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); return Bytes(b); }
    public TdsWriter BVarChar(string s) => U8(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public TdsWriter UsVarChar(string s) => U16(s.Length).Bytes(Encoding.Unicode.GetBytes(s));
    public TdsWriter Token(int token, TdsWriter content) { var c = content.ToArray(); return U8(token).U16(c.Length).Bytes(c); }
    public TdsWriter Done(int token, int status, long count) => U8(token).U16(status).U16(0).U64(count);
    public TdsWriter EnvChange(int type, string now, string before) => Token(0xE3, new TdsWriter().U8(type).BVarChar(now).BVarChar(before));
    public TdsWriter EnvChange(int type, byte[] now, byte[] before) =>
        Token(0xE3, new TdsWriter().U8(type).U8(now.Length).Bytes(now).U8(before.Length).Bytes(before));

    public TdsWriter ColMetadata(IReadOnlyList<Column> columns)
    {
        U8(0x81).U16(columns.Count);
        foreach (var c in columns) U32(0).U16(0x0009).Bytes(c.TypeInfo).BVarChar(c.Name); // nullable, updatability unknown
        return this;
    }
}
