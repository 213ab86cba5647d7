/*
 * Settable pair of a product id and an image sort order; default struct equality compares both.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct ProductImageKeys
    {
        public ProductImageKeys(Guid productId, int sortOrder)
        {
            this.ProductId = productId;
            this.SortOrder = sortOrder;
        }

        public Guid ProductId { get; set; }

        public int SortOrder { get; set; }
    }
}
