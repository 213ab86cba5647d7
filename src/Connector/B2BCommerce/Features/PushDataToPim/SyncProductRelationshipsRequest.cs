/*
 * Payload listing the product relationship names to sync to the PIM; each entry holds only a name.
 */
using System.Collections.Generic;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim
{
    public class SyncProductRelationshipsRequest
    {
        public List<ProductRelationship> ProductRelationships { get; set; } = new();
        
        public class ProductRelationship
        {
            public string Name { get; set; } = string.Empty;
        }
    }
}
