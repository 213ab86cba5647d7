/*
 * Static helpers that read loosely typed DataTable rows. They select rows whose category path or
 * product number matches, convert column text into typed values with fallbacks, and split website
 * id and name lists. ParseColumnValue is the shared reader that every other row-based method goes
 * through, so a missing column anywhere yields the given default instead of an exception.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.Interfaces;

    public class JalnotecPimHelper
    {
        private const string ProductContentPropertyName = "ProductContent";

        private readonly IJobLogger jobLogger;

        public JalnotecPimHelper(IJobLogger jobLogger)
        {
            this.jobLogger = jobLogger;
        }

        /// <summary>
        /// Compares the CategoryName column with the full colon-joined path from GetCategoryName
        /// using ordinal, case-sensitive equality; a row without that column reads as an empty
        /// string.
        /// </summary>
        public static EnumerableRowCollection<DataRow> DataRowsForCategory(DataTable dataTable, Category category) => dataTable.AsEnumerable().Where(o => ParseColumnValue(o, "CategoryName", string.Empty) == GetCategoryName(category));

        /// <summary>
        /// Compares the ProductNumber column with the product's ErpNumber using ordinal,
        /// case-sensitive equality.
        /// </summary>
        public static EnumerableRowCollection<DataRow> DataRowsForProduct(DataTable dataTable, Product product) => dataTable.AsEnumerable().Where(o => ParseColumnValue(o, "ProductNumber", string.Empty) == product.ErpNumber);

        public static string GetCategoryName(Category category)
        {
            var path = string.Empty;

            while (category != null)
            {
                // Walks up the Parent chain, prepending each name; for Hand under Saws under
                // Tools, the path goes "Hand", "Saws:Hand", then "Tools:Saws:Hand". A null
                // category returns an empty string.
                path = category.Name + (string.IsNullOrEmpty(path) ? string.Empty : ":" + path);

                category = category.Parent;
            }

            return path;
        }

        public static string GetPropertyName(DataRow productPropertyDataRow)
        {
            var name = ParseColumnValue(productPropertyDataRow, "Name", string.Empty);

            // The name "ProductContent", in any letter case, is reported as "ContentManager";
            // every other name passes through unchanged.
            return name.Equals(ProductContentPropertyName, StringComparison.OrdinalIgnoreCase) ? "ContentManager" : name;
        }

        /// <summary>
        /// Pairs ids and names by position, so the names array must hold at least as many entries
        /// as the ids; for example, ids [a, b] with names ["East", "West"] give (a, East) and (b,
        /// West).
        /// </summary>
        public static IEnumerable<KeyValuePair<Guid, string>> GetWebsiteKeyValuePairs(Guid[] websiteIds, string[] websiteNames) => Enumerable.Range(0, websiteIds.ToList().Count).Select(i => new KeyValuePair<Guid, string>(websiteIds[i], websiteNames[i]));

        public static T ParseColumnValue<T>(DataRow dataRow, string columnName, T defaultValue)
        {
            // A null row or a table without the column returns the default before any cell is
            // read.
            if (dataRow?.Table.Columns.Contains(columnName) != true)
            {
                return defaultValue;
            }

            var stringValue = dataRow[columnName].ToString();

            // Guid and Guid? both parse the text, and unparsable text returns the default; the
            // same pattern follows for DateTimeOffset.
            if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Guid?))
            {
                return Guid.TryParse(stringValue, out var parsedValue) ? (T)Convert.ChangeType(parsedValue, typeof(Guid)) : defaultValue;
            }

            if (typeof(T) == typeof(DateTimeOffset) || typeof(T) == typeof(DateTimeOffset?))
            {
                return DateTimeOffset.TryParse(stringValue, out var parsedValue) ? (T)Convert.ChangeType(parsedValue, typeof(DateTimeOffset)) : defaultValue;
            }

            // Only non-nullable bool and int get TryParse fallbacks; bool.TryParse accepts "true"
            // or "false" in any case, but not "1".
            if (typeof(T) == typeof(bool))
            {
                return bool.TryParse(stringValue, out var parsedValue) ? (T)Convert.ChangeType(parsedValue, typeof(T)) : defaultValue;
            }

            if (typeof(T) == typeof(int))
            {
                return int.TryParse(stringValue, out var parsedValue) ? (T)Convert.ChangeType(parsedValue, typeof(T)) : defaultValue;
            }

            // Every other type, string included, goes through Convert.ChangeType with no fallback,
            // so an unconvertible value throws instead of returning the default.
            return (T)Convert.ChangeType(stringValue, typeof(T));
        }

        /// <summary>
        /// Comma-separated ids with empty entries dropped; a missing column gives an empty array,
        /// but any entry that is not a valid Guid makes Guid.Parse throw FormatException.
        /// </summary>
        public static Guid[] ParseWebsiteIds(DataRow dataRow) => ParseColumnValue(dataRow, "Websites", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(o => Guid.Parse(o)).ToArray();

        /// <summary>
        /// Names are split on '~' with empty entries dropped, matching by position the ids from
        /// ParseWebsiteIds.
        /// </summary>
        public static string[] ParseWebsiteNames(DataRow dataRow) => ParseColumnValue(dataRow, "WebsiteNames", string.Empty).Split(new[] { '~' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
