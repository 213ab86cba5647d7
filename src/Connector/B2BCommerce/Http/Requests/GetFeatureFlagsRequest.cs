/*
 * Fetches odata/features and deserializes it as the flag-name-to-boolean FeatureFlagsResponse
 * dictionary.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    internal class GetFeatureFlagsRequest :
        BaseRequest<FeatureFlagsResponse>
    {
        public override string GetEndpoint()
        {
            return $"{ApiBase}/features";
        }
    }
}
