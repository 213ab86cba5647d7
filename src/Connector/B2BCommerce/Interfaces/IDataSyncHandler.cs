/*
 * Declares the step that processes a batch of string-keyed sync records against a sync context and
 * reports the outcome as a SyncResult.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface IDataSyncHandler<TSyncRecord, TSyncContext>
    where TSyncRecord : ISyncRecord
    where TSyncContext : ISyncContext
{
    SyncResult HandleSync(IReadOnlyDictionary<string, TSyncRecord> syncRecords, TSyncContext syncContext);
}
