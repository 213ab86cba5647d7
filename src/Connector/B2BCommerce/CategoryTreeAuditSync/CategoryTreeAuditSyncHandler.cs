using System.Collections.Generic;
using System.Linq;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;

internal class CategoryTreeAuditSyncHandler : IDataSyncHandler<CategoryTreeAuditSyncRecord, CategoryTreeAuditSyncContext>
{
	public SyncResult HandleSync(IReadOnlyDictionary<string, CategoryTreeAuditSyncRecord> syncRecords,
		CategoryTreeAuditSyncContext syncContext)
	{
		// Lookups go through the dictionary's own comparer, which is case-insensitive when the
		// context comes from the factory.
		var productIdsToCreate = syncRecords.Keys.Where(o => !syncContext.ExistingEntities.ContainsKey(o)).ToList();

		// This always reports failure, and nothing is written for any input.
		return new SyncResult { IsSuccess = false };
	}
}
