/*
 * Requests odata/products/InitializeGetProductsForPublishing with a GET and deserializes the JSON
 * reply into the nested response type, which reports whether product-to-dynamic-category
 * assignments were executed.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    using System.Net.Http;
    using Newtonsoft.Json;

    internal class InitializeGetProductsForPublishingRequest : BaseRequest<InitializeGetProductsForPublishingRequest.InitialGetProductsForPublishingResponse>
    {
        public InitializeGetProductsForPublishingRequest()
        {
        }

        /// <inheritdoc cref="BaseRequest{TResult}.BaseRequest(IEndpointRequest)" />
        public InitializeGetProductsForPublishingRequest(IEndpointRequest endpoint)
            : base(endpoint)
        {
        }

        public override string GetEndpoint()
        {
            return $"{ApiBase}/products/InitializeGetProductsForPublishing";
        }

        public class InitialGetProductsForPublishingResponse
        {
            /// <summary>
            /// Binds the camelCase JSON key explicitly; a reply without this key leaves the flag
            /// false.
            /// </summary>
            [JsonProperty("executedProductToDynamicCategoryAssignments")]
            public bool ExecutedProductToDynamicCategoryAssignments { get; set; }
        }
    }
}
