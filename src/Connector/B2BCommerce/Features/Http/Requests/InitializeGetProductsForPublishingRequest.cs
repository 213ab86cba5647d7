/*
 * Names the endpoint that initializes getting products for publishing and maps its JSON reply to
 * one flag telling whether product-to-dynamic-category assignments were executed.
 */
using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal class InitializeGetProductsForPublishingRequest : BaseRequest<InitializeGetProductsForPublishingRequest.InitialGetProductsForPublishingResponse>
    {
        public InitializeGetProductsForPublishingRequest()
        {
        }


        public InitializeGetProductsForPublishingRequest(IEndpointRequest endpoint) : base(endpoint)
        {
        }

        public override string GetEndpoint()
        {
            return $"odata/products/InitializeGetProductsForPublishing";
        }

        public class InitialGetProductsForPublishingResponse
        {
            /// <summary>
            /// Bound from the camel-cased JSON key; a missing key leaves it false.
            /// </summary>
            [JsonProperty("executedProductToDynamicCategoryAssignments")]
            public bool ExecutedProductToDynamicCategoryAssignments { get; set; }
        }
    }
}
