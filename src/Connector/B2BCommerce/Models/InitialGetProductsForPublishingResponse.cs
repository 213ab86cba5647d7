/*
 * Models a JSON response whose single boolean flag reports whether product-to-dynamic-category
 * assignments were executed.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using Newtonsoft.Json;

    public class InitialGetProductsForPublishingResponse
    {
        [JsonProperty("executedProductToDynamicCategoryAssignments")]
        public bool ExecutedProductToDynamicCategoryAssignments { get; set; }
    }
}
