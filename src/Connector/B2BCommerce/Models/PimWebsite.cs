/*
 * Deserialized PIM website carrying its own id, a separate IscWebsiteId and a name.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;

    public class PimWebsite
    {
        public Guid Id { get; set; }

        public Guid IscWebsiteId { get; set; }

        public string Name { get; set; } = string.Empty;
    }
}
