/*
 * Fetches feature flags as a name-to-boolean map and offers checks for two known flags.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal sealed class FeatureFlagsResponse : Dictionary<string, bool>
    {
        internal const string RewriteActionContext = "commerce-performance-rewrite";

        public FeatureFlagsResponse()
        {
        }

        public bool IsRewriteEnabled() => GetFlagByKey(RewriteActionContext);
        public bool UsesVariantSwatches() => GetFlagByKey("variantswatches");

        /// <summary>
        /// A flag missing from the response counts as disabled, so both checks return false when
        /// the key is absent.
        /// </summary>
        private bool GetFlagByKey(string key) => TryGetValue(key, out var flag) && flag;
    }

    internal sealed class GetFeatureFlagsRequest : BaseRequest<FeatureFlagsResponse>
    {
        public override string GetEndpoint()
        {
            return "odata/features";
        }
    }
}
