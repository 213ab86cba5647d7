/*
 * Declares conversion of a DataSet into sync records, and out lets a converter stand in for
 * ISyncRecord.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface IDatasetConverter<out TSyncRecord>
	where TSyncRecord : ISyncRecord
{
	bool CanConvert(Type recordType);

	IReadOnlyCollection<TSyncRecord> ConvertDataset(DataSet dataSet, ISyncContext syncContext);
}
