using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Handlers
{
	using PropertyAuditSync;

	public partial class PropertyAuditSyncHandler : IDataSyncHandler<PropertyAuditSyncRecord, PropertyAuditSyncContext>
	{
	}
}
