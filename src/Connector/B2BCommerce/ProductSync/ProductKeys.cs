/*
 * Read-only pair of a product id and an optional content manager id.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct ProductKeys
    {
        public ProductKeys(Guid id, Guid? contentManagerId)
        {
            this.Id = id;
            this.ContentManagerId = contentManagerId;
        }

        public Guid Id { get; }

        public Guid? ContentManagerId { get; }
    }
}
