/*
 * Read-only triple linking a product to a related product through a system list value id; default
 * struct equality compares all three, so the same pair under different list values stays distinct.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct ProductRelatedProductKeys
    {
        public ProductRelatedProductKeys(Guid productId, Guid relatedProductId, Guid systemListValueId)
        {
            this.ProductId = productId;
            this.RelatedProductId = relatedProductId;
            this.SystemListValueId = systemListValueId;
        }

        public Guid ProductId { get; }

        public Guid RelatedProductId { get; }

        public Guid SystemListValueId { get; }
    }
}
