using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;

using SqlParameter = Microsoft.Data.SqlClient.SqlParameter;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data;

/// <summary>
/// A collection of a single type of IDs.
/// </summary>
/// <typeparam name="TValue">The type of the ID to support.</typeparam>
[SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "No reason to support removal methods as this is a transient collection.")]
internal class TableValueParameterFilter<TValue> : HashSet<TValue>, IEnumerable<SqlDataRecord>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TableValueParameterFilter{TValue}"/> class.
    /// </summary>
    public TableValueParameterFilter()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TableValueParameterFilter{TValue}"/> class copying the given <paramref name="items"/>.
    /// </summary>
    /// <param name="items">The items to copy.</param>
    public TableValueParameterFilter(IEnumerable<TValue> items)
        : base(items)
    {
    }

    /// <summary>
    /// Gets or Sets the maximum allowed length for each entry. Defaults to 250.
    /// </summary>
    public int StringMaxLength { get; set; } = 250;

    IEnumerator<SqlDataRecord> IEnumerable<SqlDataRecord>.GetEnumerator()
    {
        // The type check runs only when the parameter is enumerated at command execution. An
        // unsupported TValue throws then, not when AsSqlParameter is called.
        var sqlDbType = GetSqlDbType();
        // Only the string column takes a length; fixed-size types reject one.
        var metaData = sqlDbType == SqlDbType.VarChar ? new SqlMetaData("Id", sqlDbType, this.StringMaxLength) : new SqlMetaData("Id", sqlDbType);

        // The HashSet base has already dropped duplicate IDs, so each value is sent as one row
        // only once.
        foreach (var item in this)
        {
            // A new record is built for each row, so no two yielded rows share a mutable record.
            var record = new SqlDataRecord(metaData);
            record.SetValue(0, item);
            yield return record;
        }
    }

    /// <summary>
    /// TypeName must name a table type on the server whose single column matches the SqlDbType
    /// chosen for TValue.
    /// </summary>
    internal SqlParameter AsSqlParameter(string parameterName = "idList")
    {
        return new()
        {
            ParameterName = parameterName,
            SqlDbType = SqlDbType.Structured,
            Value = this,
            TypeName = "dbo.IdList",
        };
    }

    private static SqlDbType GetSqlDbType()
    {
        var typeOfValue = typeof(TValue);

        if (typeOfValue == typeof(Guid))
        {
            return SqlDbType.UniqueIdentifier;
        }

        if (typeOfValue == typeof(int))
        {
            return SqlDbType.Int;
        }

        if (typeOfValue == typeof(long))
        {
            return SqlDbType.BigInt;
        }

        if (typeOfValue == typeof(string))
        {
            // StringMaxLength is the length given to the VarChar column metadata.
            return SqlDbType.VarChar;
        }

        throw GetException();
    }

    private static InvalidOperationException GetException()
    {
        return new("Unable to use " + typeof(TValue).FullName + " in an " + nameof(TableValueParameterFilter<TValue>));
    }
}

/// <summary>
/// A map of IDs to values, read by the same callers that build <see cref="TableValueParameterFilter{TValue}"/>
/// lists from its keys or values.
/// </summary>
/// <typeparam name="TKey">The type of the ID.</typeparam>
/// <typeparam name="TValue">The type of the value held for each ID.</typeparam>
internal class TableValueParameterFilter<TKey, TValue> : Dictionary<TKey, TValue>
    where TKey : notnull
{
}
