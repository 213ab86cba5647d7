/*
 * Implements the sync step for category-tree property audit records. HandleSync ignores its
 * records and context and returns a SyncResult with IsSuccess set to false.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;

internal class CategoryTreePropertyAuditSyncHandler : IDataSyncHandler<CategoryTreePropertyAuditSyncRecord, CategoryTreePropertyAuditSyncContext>
{
	public SyncResult HandleSync(IReadOnlyDictionary<string, CategoryTreePropertyAuditSyncRecord> syncRecords,
		CategoryTreePropertyAuditSyncContext syncContext)
	{
		return new SyncResult { IsSuccess = false };
	}
}
