/*
 * ConvertDataset turns every DataSet into an empty array of PropertyAuditSyncRecord and does not
 * read the sync context. CanConvert claims only that record type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync
{
	public class PropertyAuditSyncConverter : IDatasetConverter<PropertyAuditSyncRecord>
	{
		public bool CanConvert(Type recordType) => recordType == typeof(PropertyAuditSyncRecord);

		public IReadOnlyCollection<PropertyAuditSyncRecord> ConvertDataset(DataSet dataSet, ISyncContext syncContext) => Array.Empty<PropertyAuditSyncRecord>();
	}
}
