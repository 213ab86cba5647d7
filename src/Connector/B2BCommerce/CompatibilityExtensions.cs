/*
 * Gathers extension helpers for the B2B commerce connector: null-tolerant string comparison and
 * hashing, DataSet and DataRow lookups by name, URL slug building, an EF Core Include wrapper,
 * product property assignment through FieldMapHelper, and async commit or rollback of a
 * DbTransaction. The methods are independent of each other. The only shared state is the read-only
 * separator table used by ToFriendlyUrl.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Jalnotec.Data.Entities;
    using Jalnotec.Public.Integration.Helpers.Internal;
    using Microsoft.EntityFrameworkCore;

    internal static class CompatibilityExtensions
    {
        /// <summary>
        /// Every character of the literal counts as a separator, including the square brackets and
        /// the backslash, which the escaped pair yields twice. ToFriendlyUrl turns each of them
        /// into a hyphen.
        /// </summary>
        private static readonly char[] separatorCharacters = "[,# _~./\\\\]".ToCharArray();

        public static bool ContainsInsensitive(this string s, string value)
        {
            // Compares whole strings for equality, ignoring case; it does not test for a
            // substring. A null s is treated as empty, so a null s matches an empty value.
            return string.Equals(s ?? string.Empty, value, StringComparison.OrdinalIgnoreCase);
        }

        public static DataTable? GetDataTable(this DataSet dataSet, string tableName)
        {
            return dataSet.Tables[tableName];
        }

        public static DataTable GetRequiredDataTable(this DataSet dataSet, string tableName)
        {
            // Unlike GetDataTable, a missing table raises an InvalidDataException naming the table
            // instead of returning null.
            return dataSet.Tables[tableName] ?? throw new InvalidDataException($"Cannot find {tableName} in given data set");
        }

        public static string GetRowValueOrEmpty(this DataRow row, string column)
        {
            // A DBNull cell gives an empty string through DBNull.ToString.
            return row[column]?.ToString() ?? string.Empty;
        }

        public static string ToFriendlyUrl(this string urlValue)
        {
            // Decoding happens after the ampersand swap. Encoded input such as %20 or + becomes a
            // space and then a hyphen, while an encoded %26 decodes to a literal ampersand that
            // the loop drops.
            urlValue = HttpUtility.UrlDecode(urlValue.Trim().Replace("&", "And"));

            var urlCharacters = new List<char>(urlValue.Length);

            for (var i = 0; i < urlValue.Length; i++)
            {
                var c = urlValue[i];
                // Only ASCII letters and digits are kept, with their case. Separators become
                // hyphens, and every other character is dropped, including accented letters and
                // any hyphen already in the input.
                if (separatorCharacters.Contains(c))
                {
                    urlCharacters.Add('-');
                }
                else if (('0' <= c && c <= '9') || ('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z'))
                {
                    urlCharacters.Add(c);
                }
            }

            urlValue = new string(urlCharacters.ToArray());
            // Collapses runs of hyphens. For example, "a - b" gives 'a', a hyphen for the space,
            // nothing for '-', a hyphen for the space and 'b', so "a--b" shrinks to "a-b". Leading
            // and trailing hyphens are not trimmed.
            while (urlValue.Contains("--"))
            {
                urlValue = urlValue.Replace("--", "-");
            }

            return urlValue;
        }

        public static int GetHashCodeForString(this string? s, StringComparison comparison)
        {
            // A null string hashes to 0 instead of throwing.
            return s?.GetHashCode(comparison) ?? 0;
        }

        public static IQueryable<T> Expand<T, TProperty>(this IQueryable<T> queryable, Expression<Func<T, TProperty>> expand)
            where T : class => queryable.Include(expand);

        public static void SetPropertyValueForProduct(this Product p, string propertyName, object? propertyValue)
        {
            FieldMapHelper.SetPropertyValueForObject(typeof(Product), p, propertyName, propertyValue, null);
        }

        /// <summary>
        /// Commit the <see cref="DbTransaction"/>.
        /// </summary>
        /// <param name="transaction">The transaction to commit.</param>
        public static Task CommitTransaction(this DbTransaction transaction, CancellationToken cancellationToken)
        {
            // Returns the task without awaiting it, so a failure surfaces where the caller awaits.
            return transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Rolls back a transaction from a pending state.
        /// </summary>
        /// <param name="transaction">The transaction to rollback.</param>
        public static Task RollbackTransaction(this DbTransaction transaction, CancellationToken cancellationToken)
        {
            return transaction.RollbackAsync(cancellationToken);
        }
    }
}
