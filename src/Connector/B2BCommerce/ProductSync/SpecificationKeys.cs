/*
 * Read-only key naming a specification attached to an optional category and an optional product;
 * either id may be null.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct SpecificationKeys
    {
        public SpecificationKeys(Guid? categoryId, Guid? productId, string name)
        {
            this.CategoryId = categoryId;
            this.ProductId = productId;
            this.Name = name;
        }

        public Guid? CategoryId { get; }

        public Guid? ProductId { get; }

        public string Name { get; }
    }
}
