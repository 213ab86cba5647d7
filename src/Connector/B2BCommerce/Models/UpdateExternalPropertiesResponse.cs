/*
 * Response carrying two string-to-string maps, one for products and one for property errors.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;

    public class UpdateExternalPropertiesResponse
    {
        public IDictionary<string, string> Products { get; set; } = new Dictionary<string, string>();

        public IDictionary<string, string> PropertyErrors { get; set; } = new Dictionary<string, string>();
    }
}
