/*
 * Names the endpoint that finalizes getting products for publishing; it keeps GET and the shared
 * connection settings and has no typed result.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;

internal class FinalizeGetProductsForPublishingRequest : BaseRequest
{
    public FinalizeGetProductsForPublishingRequest()
    {
    }


    public FinalizeGetProductsForPublishingRequest(IEndpointRequest endpoint) : base(endpoint)
    {
    }

    public override string GetEndpoint()
    {
        return $"odata/products/FinalizeGetProductsForPublishing";
    }
}
