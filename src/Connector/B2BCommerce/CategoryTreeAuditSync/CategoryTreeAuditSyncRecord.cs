/*
 * Carries one category-tree audit row with an Id and an ERP number, and GetNaturalKey returns the
 * ERP number as the record's key.
 */
using System;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;

public class CategoryTreeAuditSyncRecord : ISyncRecord
{
	public Guid Id { get; set; }

	public string ErpNumber { get; set; } = string.Empty;

	public string GetNaturalKey() => ErpNumber;
}
