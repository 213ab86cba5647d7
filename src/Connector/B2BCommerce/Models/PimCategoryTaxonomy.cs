/*
 * Deserialized shape of a PIM category taxonomy: an id and the websites it belongs to, plus an
 * OData link to further website pages.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;

    public class PimCategoryTaxonomy
    {
        public Guid Id { get; set; }

        public ICollection<PimCategoryWebsite> Websites { get; set; } = new List<PimCategoryWebsite>();

        /// <summary>
        /// This is the OData continuation link for the Websites collection. It stays empty when the
        /// payload has none.
        /// </summary>
        [JsonProperty("websites@odata.nextLink")]
        public string WebsitesNextLink { get; set; } = string.Empty;
    }
}
