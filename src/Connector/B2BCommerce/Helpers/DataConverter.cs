/*
 * Turns a raw DataSet into sync records keyed by natural key. It chooses the first registered
 * converter that accepts the requested record type and indexes its output.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;
using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.ProductSync;
using Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync;

namespace Jalnotec.Pim.Connector.B2BCommerce.Helpers;

public class DataConverter
{
    private readonly ICollection<IDatasetConverter<ISyncRecord>> datasetConverters;

    public DataConverter() : this(new IDatasetConverter<ISyncRecord>[]
    {
        new PropertyAuditSyncConverter(),
        new ProductConverter(),
        new CategoryTreePropertyAuditConverter(),
        new CategoryTreeAuditConverter(),
    })
    {
    }

    internal DataConverter(ICollection<IDatasetConverter<ISyncRecord>> datasetConverters)
    {
        this.datasetConverters = datasetConverters;
    }

    public virtual IReadOnlyDictionary<string, TSyncRecord> ConvertDataSet<TSyncRecord>(DataSet data, ISyncContext syncContext)
        where TSyncRecord : ISyncRecord
    {
        // The first match in list order is used, so the order of the default array matters if
        // converters overlap.
        if (datasetConverters.FirstOrDefault(o => o.CanConvert(typeof(TSyncRecord))) is { } datasetConverter)
        {
            // OfType drops any returned record that is not TSyncRecord. Keys compare
            // case-insensitively, so keys "AB1" and "ab1" clash and ToDictionary throws
            // ArgumentException.
            return datasetConverter.ConvertDataset(data, syncContext).OfType<TSyncRecord>().ToDictionary(o => o.GetNaturalKey(), o => o, StringComparer.OrdinalIgnoreCase);
        }

        // An unknown record type yields an empty dictionary instead of an error.
        return new Dictionary<string, TSyncRecord>();
    }
}
