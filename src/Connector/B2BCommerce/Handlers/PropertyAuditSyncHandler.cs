/*
 * HandleSync does not read the records or the context it receives, and always returns a SyncResult
 * whose IsSuccess is false.
 */
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

namespace Jalnotec.Pim.Connector.B2BCommerce.Handlers
{
	using PropertyAuditSync;

	public partial class PropertyAuditSyncHandler : IDataSyncHandler<PropertyAuditSyncRecord, PropertyAuditSyncContext>
	{
		public SyncResult HandleSync(IReadOnlyDictionary<string, PropertyAuditSyncRecord> syncRecords,
			PropertyAuditSyncContext syncContext)
		{
			return new SyncResult { IsSuccess = false };
		}
	}
}
