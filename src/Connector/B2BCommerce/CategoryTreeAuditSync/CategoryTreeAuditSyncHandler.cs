/*
 * Implements the sync step for category-tree audit records. HandleSync does not touch the records
 * or the context and returns a SyncResult whose IsSuccess is false.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;

internal class CategoryTreeAuditSyncHandler : IDataSyncHandler<CategoryTreeAuditSyncRecord, CategoryTreeAuditSyncContext>
{
	public SyncResult HandleSync(IReadOnlyDictionary<string, CategoryTreeAuditSyncRecord> syncRecords,
		CategoryTreeAuditSyncContext syncContext)
	{
		return new SyncResult { IsSuccess = false };
	}
}
