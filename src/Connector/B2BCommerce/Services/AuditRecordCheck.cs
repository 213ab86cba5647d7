/*
 * Names the kinds of audit record check a caller can select.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

public enum AuditRecordCheck
{
    Any,
    CheckProduct,
    RanPropAuditData,
    RanCategoryAuditData
}
