/*
 * Describes one request whose endpoint is an OData function call that carries a session id, and
 * the type that its JSON reply is read into through Newtonsoft property names.
 */
using Jalnotec.Pim.Connector.B2BCommerce.Http.Responses;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests;

internal class InitializeGetProductsForPublishingV2Request : BaseRequest<InitializeGetProductsForPublishingV2Request.InitialGetProductsForPublishingV2Response>
{
    /// <summary>
    /// Defaults to empty so the endpoint is never built from null; an empty id yields sessionId=''.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    public InitializeGetProductsForPublishingV2Request()
    {
    }

    public InitializeGetProductsForPublishingV2Request(string sessionId)
    {
        this.SessionId = sessionId;
    }

    public InitializeGetProductsForPublishingV2Request(IEndpointRequest e, string sessionId) : base(e)
    {
        this.SessionId = sessionId;
    }

    /// <summary>
    /// With SessionId abc the path is
    /// odata/products/InitializeGetProductsForPublishingV2(sessionId='abc'), with the value
    /// inserted as is between single quotes.
    /// </summary>
    public override string GetEndpoint() => $"odata/products/InitializeGetProductsForPublishingV2(sessionId='{this.SessionId}')";

    public class InitialGetProductsForPublishingV2Response
    {
        [JsonProperty("isDone")]
        public bool IsDone { get; set; }

        [JsonProperty("executedProductToDynamicCategoryAssignments")]
        public bool ExecutedProductToDynamicCategoryAssignments { get; set; }
    }
}
