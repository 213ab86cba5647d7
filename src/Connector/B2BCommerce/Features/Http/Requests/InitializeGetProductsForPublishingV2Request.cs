/*
 * Variant of the publishing initialization that passes a session id inside the OData function call
 * and returns a done flag alongside the category-assignment flag.
 */
using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal class InitializeGetProductsForPublishingV2Request : BaseRequest<InitializeGetProductsForPublishingV2Request.InitialGetProductsForPublishingV2Response>
    {
        /// <summary>
        /// Inserted as-is between single quotes in the URL, e.g. session abc gives
        /// InitializeGetProductsForPublishingV2(sessionId='abc'); empty by default.
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        public InitializeGetProductsForPublishingV2Request()
        {
        }

        public InitializeGetProductsForPublishingV2Request(string sessionId)
        {
            SessionId = sessionId;
        }

        public InitializeGetProductsForPublishingV2Request(IEndpointRequest endpoint, string sessionId) : base(endpoint)
        {
            SessionId = sessionId;
        }

        public override string GetEndpoint()
        {
            return $"odata/products/InitializeGetProductsForPublishingV2(sessionId='{SessionId}')";
        }

        public class InitialGetProductsForPublishingV2Response
        {
            /// <summary>
            /// Read from the isDone key; false when the key is absent.
            /// </summary>
            [JsonProperty("isDone")]
            public bool IsDone { get; set; }

            [JsonProperty("executedProductToDynamicCategoryAssignments")]
            public bool ExecutedProductToDynamicCategoryAssignments { get; set; }
        }
    }
}
