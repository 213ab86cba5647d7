namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    using System.Collections.Generic;

    /// <summary>
    /// Flag names mapped to their enabled state, as returned by the features endpoint.
    /// </summary>
    public class FeatureFlagsResponse : Dictionary<string, bool>
    {
        /// <summary>
        /// Determines if the rewrite flag is enabled for the client.
        /// </summary>
        /// <returns>Whether the rewrite flag is enabled or not for the client.</returns>
        public bool IsRewriteEnabled()
        {
            return this.GetFlagByKey("commerce-performance-rewrite");
        }

        /// <summary>
        /// Determines if the variant swatches flag is enabled for the client.
        /// </summary>
        /// <returns>Whether the variant swatches flag is enabled or not for the client.</returns>
        public bool UsesVariantSwatches()
        {
            return this.GetFlagByKey("variantswatches");
        }

        private bool GetFlagByKey(string key)
        {
            // A missing key counts as disabled, so an empty response turns every feature off.
            return this.TryGetValue(key, out var isEnabled)
                && isEnabled;
        }
    }
}
