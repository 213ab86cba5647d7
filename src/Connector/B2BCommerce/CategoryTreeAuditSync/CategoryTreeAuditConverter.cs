/*
 * Declares the dataset converter for category tree audit records. Its conversion ignores the data
 * set and the context, and always returns an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync
{
    public class CategoryTreeAuditConverter : IDatasetConverter<CategoryTreeAuditSyncRecord>
    {
        public bool CanConvert(Type recordType)
        {
            return recordType == typeof(CategoryTreeAuditSyncRecord);
        }

        public IReadOnlyCollection<CategoryTreeAuditSyncRecord> ConvertDataset(DataSet dataSet, ISyncContext syncContext)
        {
            // With this result, DataConverter.ConvertDataSet yields an empty dictionary for this
            // record type.
            return Array.Empty<CategoryTreeAuditSyncRecord>();
        }
    }
}
