/*
 * One page of PIM category tree nodes from an OData feed, with a link to the following page.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;

    public class PimCategoryTreePage
    {
        /// <summary>
        /// This is null when the JSON carries no next link, which marks the last page.
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public Uri? NextLink { get; set; }

        [JsonProperty("Value")]
        public ICollection<PimCategoryTree> Categories { get; set; } = new List<PimCategoryTree>();
    }
}
