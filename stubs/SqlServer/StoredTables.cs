// Stand-in for SQL Server for the connector's runs and tests. This file keeps the rows of the tables
// that the start hands the stand-in, every value as text, and answers two statement shapes on such a
// table: "SELECT [col], ... FROM [schema].[table]" (no WHERE) with its rows, and
// "DELETE FROM [schema].[table] WHERE [col] IN (@p0, @p1, ...)" by removing the matching rows. It also
// counts the rows that bulk loads send to any table.
using System.Text.RegularExpressions;

namespace StandIns.SqlServer;

internal sealed class StoredTables
{
    private const string Table = $@"(?<schema>{TableShapes.Name})\s*\.\s*(?<table>{TableShapes.Name})";
    private static readonly Regex Select = new($@"^\s*SELECT\s+(?<columns>{TableShapes.Name}(?:\s*,\s*{TableShapes.Name})*)\s+FROM\s+{Table}\s*;?\s*$", RegexOptions.IgnoreCase);
    private static readonly Regex Delete = new($@"^\s*DELETE\s+FROM\s+{Table}\s+WHERE\s+(?<column>{TableShapes.Name})\s+IN\s*\(\s*(?<parameters>@\w+(?:\s*,\s*@\w+)*)\s*\)\s*;?\s*$", RegexOptions.IgnoreCase);

    private readonly Dictionary<string, List<Dictionary<string, string?>>> tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Copies the rows by table name ("schema.table"); column names are compared without case.</summary>
    public StoredTables(IDictionary<string, List<Dictionary<string, string?>>>? tables)
    {
        foreach (var (name, rows) in tables ?? new Dictionary<string, List<Dictionary<string, string?>>>())
        {
            this.tables[name] = rows.Select(Copy).ToList();
        }
    }

    /// <summary>A copy of the rows the table holds now.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string?>> Rows(string table)
    {
        lock (tables)
        {
            return tables.TryGetValue(table, out var rows) ? rows.Select(Copy).ToList() : [];
        }
    }

    /// <summary>Adds a bulk load's row count to its destination's total and returns the count.</summary>
    public long Loaded(string table, long rows)
    {
        lock (loaded)
        {
            loaded[table] = loaded.GetValueOrDefault(table) + rows;
            return rows;
        }
    }

    /// <summary>How many rows bulk loads have sent to the table, kept or not ("#Temp" by its name).</summary>
    public long LoadedRows(string table)
    {
        lock (loaded)
        {
            return loaded.GetValueOrDefault(table);
        }
    }

    /// <summary>The columns asked for and the rows' values, when the batch selects from a kept table.</summary>
    public bool TrySelect(string sql, out List<string> columns, out List<string?[]> rows)
    {
        var match = Select.Match(sql);
        columns = match.Success ? Split(match.Groups["columns"].Value).Select(TableShapes.LastPart).ToList() : [];
        rows = [];
        lock (tables)
        {
            if (!match.Success || !tables.TryGetValue(Key(match), out var stored)) return false;
            var names = columns;
            rows = stored.Select(row => names.Select(o => row.GetValueOrDefault(o)).ToArray()).ToList();
            return true;
        }
    }

    /// <summary>Removes the rows whose column holds one of the listed parameters' values, when the statement deletes from a kept table.</summary>
    public bool TryDelete(string sql, IReadOnlyDictionary<string, string?> parameters, out int count)
    {
        var match = Delete.Match(sql);
        count = 0;
        lock (tables)
        {
            if (!match.Success || !tables.TryGetValue(Key(match), out var stored)) return false;
            string column = TableShapes.LastPart(match.Groups["column"].Value);
            var values = Split(match.Groups["parameters"].Value).Select(o => parameters.GetValueOrDefault(o)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            count = stored.RemoveAll(row => row.GetValueOrDefault(column) is { } value && values.Contains(value));
            return true;
        }
    }

    private static string Key(Match match) => TableShapes.LastPart(match.Groups["schema"].Value) + "." + TableShapes.LastPart(match.Groups["table"].Value);

    private static Dictionary<string, string?> Copy(Dictionary<string, string?> row) => new(row, StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Split(string list) => list.Split(',').Select(o => o.Trim());
}
