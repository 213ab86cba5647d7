/*
 * Requests odata/products/FinalizeGetProductsForPublishing with the base GET method; because it
 * uses the non-generic base, GetStringDataAs returns the raw response body as a string.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    internal class FinalizeGetProductsForPublishingRequest : BaseRequest
    {
        public FinalizeGetProductsForPublishingRequest()
        {
        }

        /// <inheritdoc cref="BaseRequest{TResult}.BaseRequest(IEndpointRequest)" />
        public FinalizeGetProductsForPublishingRequest(IEndpointRequest endpoint)
            : base(endpoint)
        {
        }

        public override string GetEndpoint()
        {
            return $"{ApiBase}/products/FinalizeGetProductsForPublishing";
        }
    }
}
