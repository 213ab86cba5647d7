/*
 * Holds one category-tree property audit row: an Id plus an ERP number, which GetNaturalKey
 * returns unchanged as its key.
 */
using System;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;

public class CategoryTreePropertyAuditSyncRecord : ISyncRecord
{
	public Guid Id { get; set; }

	public string ErpNumber { get; set; } = string.Empty;

	public string GetNaturalKey() => ErpNumber;
}
