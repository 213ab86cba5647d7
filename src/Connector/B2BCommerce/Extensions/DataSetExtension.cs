/*
 * Null-tolerant helpers for reading ADO.NET data: a row-count check, a typed column reader, and a
 * table lookup. The column reader returns defaultValue for a missing row, missing column, empty
 * value or failed parse, except in its final Convert step. The table lookup returns a new empty
 * DataTable on failure, so its out value is never null.
 */
using System;
using System.Data;
using System.Globalization;
using Jalnotec.Common.Helpers;

namespace Jalnotec.Pim.Connector.B2BCommerce.Extensions
{
	internal static class DataSetExtension
	{
		internal static bool HasRows(this DataTable? dt)
		{
			return dt?.Rows.Count > 0;
		}

		internal static T ParseColumnValue<T>(this DataRow? dataRow, string columnName, T defaultValue = default!)
		{
			if (dataRow?.Table.Columns.Contains(columnName) != true)
			{
				return defaultValue;
			}

			var value = dataRow[columnName];

			// Strings are returned as stored, even when empty, so an empty string column does not
			// fall back to the default.
			if (typeof(T) == typeof(string) && value is string stringValue)
			{
				return (T)(object)stringValue;
			}

			// DBNull.Value gives an empty string here, so database nulls yield defaultValue.
			var val = value as string ?? value?.ToString() ?? string.Empty;

			if (val.Length <= 0)
			{
				return defaultValue;
			}

			if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Guid?))
			{
				if (Guid.TryParse(val, out var guid))
				{
					return (T)(object)guid;
				}

				return defaultValue;
			}

			if (typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(DateTimeOffset?))
			{
				if (DateTimeOffset.TryParse(val, out var dateTimeOffset))
				{
					return (T)(object)dateTimeOffset;
				}

				return defaultValue;
			}

			if (typeof(T) == typeof(bool))
			{
				if (bool.TryParse(val, out var boolVal))
				{
					return (T)(object)boolVal;
				}

				return defaultValue;
			}

			if (typeof(T) == typeof(int))
			{
				if (int.TryParse(val, out var intVal))
				{
					return (T)(object)intVal;
				}

				return defaultValue;
			}

			// Any other type goes through Convert.ChangeType with the invariant culture, which
			// throws instead of returning the default when conversion fails. For example, "1.5"
			// read as decimal gives 1.5 on any machine culture.
			return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
		}

		internal static bool TryGetTableFromDataSet(this DataSet? dataSet, string tableName,
			bool requireRows, out DataTable dataTable)
		{
			var table = dataSet?.Tables[tableName];

			// When requireRows is false, an existing empty table still counts as found and is
			// returned.
			if (table is null || (table.Rows.Count == 0 && requireRows))
			{
				dataTable = new DataTable();
				return false;
			}

			dataTable = table;
			return true;
		}
	}
}
