// Stand-in for SQL Server for the connector's runs and tests: it speaks just enough TDS on 127.0.0.1
// for Microsoft.Data.SqlClient and EF Core's SqlServer provider. This file reads
// the column names and types out of CREATE TABLE text, so that SqlBulkCopy's look at a destination
// table declared earlier on the same connection can be answered with TDS column metadata.
using System.Text.RegularExpressions;

namespace StandIns.SqlServer;

internal static class TableShapes
{
    internal const string Name = @"(?:\[(?:[^\]]|\]\])+\]|""[^""]+""|[\w#@$]+)";
    private static readonly Regex CreateTable = new($@"\bCREATE\s+TABLE\s+({Name}(?:\s*\.\s*{Name})*)\s*\(", RegexOptions.IgnoreCase);
    private static readonly Regex ColumnDefinition = new($@"^\s*({Name})\s+\[?(\w+)\]?\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?", RegexOptions.IgnoreCase);
    private static readonly Regex LastName = new(@"(?:\[((?:[^\]]|\]\])*)\]|""([^""]*)""|([^.\[\]""\s]+))\s*$");
    private static readonly HashSet<string> NotColumns = new(StringComparer.OrdinalIgnoreCase)
        { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX", "PERIOD" };

    /// <summary>Records every table that a CREATE TABLE statement in the batch declares.</summary>
    public static void Learn(string sql, Dictionary<string, List<Column>> tables)
    {
        foreach (Match create in CreateTable.Matches(sql))
        {
            var columns = new List<Column>();
            int depth = 1, from = create.Index + create.Length;
            for (int i = from; i < sql.Length && depth > 0; i++)
            {
                depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                if (depth == 0 || (depth == 1 && sql[i] == ','))
                {
                    var d = ColumnDefinition.Match(sql[from..i]);
                    from = i + 1;
                    if (!d.Success || NotColumns.Contains(d.Groups[1].Value) || d.Groups[2].Value.Equals("AS", StringComparison.OrdinalIgnoreCase))
                        continue; // table constraint or computed column
                    columns.Add(new Column(LastPart(d.Groups[1].Value), TypeInfo(d.Groups[2].Value.ToLowerInvariant(), d.Groups[3].Value, d.Groups[4].Value)));
                }
            }
            tables[LastPart(create.Groups[1].Value)] = columns;
        }
    }

    /// <summary>The last part of a multi-part name, unquoted: "tempdb..[#Foo]" gives "#Foo".</summary>
    public static string LastPart(string name)
    {
        var m = LastName.Match(name);
        return m.Groups[1].Success ? m.Groups[1].Value.Replace("]]", "]") : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
    }

    // TYPE_INFO as the server sends it in COLMETADATA; types not listed travel as nvarchar(max).
    private static byte[] TypeInfo(string type, string first, string second)
    {
        int n = first.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.TryParse(first, out var v) ? v : 0;
        byte scale = (byte)(first.Length == 0 ? 7 : n);
        return type switch
        {
            "int" => [0x26, 4],
            "bigint" => [0x26, 8],
            "smallint" => [0x26, 2],
            "tinyint" => [0x26, 1],
            "bit" => [0x68, 1],
            "uniqueidentifier" => [0x24, 16],
            "float" => [0x6D, (byte)(n is > 0 and <= 24 ? 4 : 8)],
            "real" => [0x6D, 4],
            "money" => [0x6E, 8],
            "datetime" => [0x6F, 8],
            "smalldatetime" => [0x6F, 4],
            "date" => [0x28],
            "time" => [0x29, scale],
            "datetime2" => [0x2A, scale],
            "datetimeoffset" => [0x2B, scale],
            // Length 17 whatever the precision: SqlBulkCopy prefixes each value with this length and writes 17 bytes.
            "decimal" or "numeric" => [0x6A, 17, (byte)(first.Length == 0 ? 18 : n), (byte)(second.Length == 0 ? 0 : int.Parse(second))],
            "nvarchar" => Sized(0xE7, n, 2, true),
            "nchar" => Sized(0xEF, n, 2, true),
            "varchar" => Sized(0xA7, n, 1, true),
            "char" => Sized(0xAF, n, 1, true),
            "varbinary" => Sized(0xA5, n, 1, false),
            "binary" => Sized(0xAD, n, 1, false),
            "sysname" => Sized(0xE7, 128, 2, true),
            _ => Sized(0xE7, -1, 2, true),
        };
    }

    private static byte[] Sized(byte type, int length, int width, bool collated)
    {
        int bytes = length < 0 ? 0xFFFF : Math.Max(length, 1) * width;
        return collated ? [type, (byte)bytes, (byte)(bytes >> 8), .. TdsSession.Collation] : [type, (byte)bytes, (byte)(bytes >> 8)];
    }
}
