/*
 * Carries a PIM product id, its name and a new-mapping flag, with no logic.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

public sealed class ProductLookup
{
    public bool IsNewMapping { get; set; }

    public Guid PimProductId { get; set; }

    public string ProductName { get; set; } = string.Empty;
}
