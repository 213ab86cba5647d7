using System.Collections.Generic;
using System.Linq;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;

internal class CategoryTreePropertyAuditSyncHandler : IDataSyncHandler<CategoryTreePropertyAuditSyncRecord, CategoryTreePropertyAuditSyncContext>
{
	public SyncResult HandleSync(IReadOnlyDictionary<string, CategoryTreePropertyAuditSyncRecord> syncRecords,
		CategoryTreePropertyAuditSyncContext syncContext)
	{
		// Lookups use the existing-entities dictionary's comparer.
		var productIdsToCreate = syncRecords.Keys.Where(o => !syncContext.ExistingEntities.ContainsKey(o)).ToList();

		// This always reports failure, whatever records are passed in.
		return new SyncResult { IsSuccess = false };
	}
}
