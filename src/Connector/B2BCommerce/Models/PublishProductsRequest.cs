/*
 * Request body listing product numbers to publish.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;
    
    public class PublishProductsRequest
    {
        public List<string> ProductNumbers { get; set; } = new List<string>();
    }
}
