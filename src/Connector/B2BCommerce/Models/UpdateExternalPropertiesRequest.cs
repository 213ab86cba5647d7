/*
 * Request body mapping each product key to a dictionary of property names and nullable values.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    public class UpdateExternalPropertiesRequest
    {
        public IDictionary<string, IDictionary<string, object?>> Products { get; set; } = new Dictionary<string, IDictionary<string, object?>>();
    }
}
