/*
 * Read-only pair of a brand id and a product line name.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct ProductLineKeys
    {
        public ProductLineKeys(Guid brandId, string name)
        {
            this.BrandId = brandId;
            this.Name = name;
        }

        public Guid BrandId { get; }

        public string Name { get; }
    }
}
