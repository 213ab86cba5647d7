/*
 * Turns a DataSet into category-tree property audit records for the sync pipeline. As written,
 * ConvertDataset returns an empty array whatever dataset or context it receives.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;

public class CategoryTreePropertyAuditConverter : IDatasetConverter<CategoryTreePropertyAuditSyncRecord>
{
	public bool CanConvert(Type recordType) => recordType == typeof(CategoryTreePropertyAuditSyncRecord);

	public IReadOnlyCollection<CategoryTreePropertyAuditSyncRecord> ConvertDataset(DataSet dataSet, ISyncContext syncContext) =>
		Array.Empty<CategoryTreePropertyAuditSyncRecord>();
}
