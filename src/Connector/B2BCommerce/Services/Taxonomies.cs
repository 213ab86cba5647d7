/*
 * Holds a tax id, a website id and a website name, with no logic.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

public sealed class Taxonomies
{
    public Guid TaxId { get; set; }

    public Guid WebsiteId { get; set; }

    public string WebSiteName { get; set; } = string.Empty;
}
