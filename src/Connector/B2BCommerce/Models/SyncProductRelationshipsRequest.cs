/*
 * Request body listing product relationships by name only; the list and each name start empty
 * rather than null.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;

    public class SyncProductRelationshipsRequest
    {
        public List<ProductRelationship> ProductRelationships { get; set; } = new List<ProductRelationship>();

        public class ProductRelationship
        {
            public string Name { get; set; } = string.Empty;
        }
    }
}
