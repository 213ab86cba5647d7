/*
 * Records are keyed naturally by ErpNumber, which starts as an empty string rather than null.
 */
using System;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync
{
	public class PropertyAuditSyncRecord : ISyncRecord
	{
		public Guid Id { get; set; }

		public string ErpNumber { get; set; } = string.Empty;

		public string GetNaturalKey() => ErpNumber;
	}
}
