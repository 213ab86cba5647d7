/*
 * Deserialized PIM category node with its hierarchy position, website, activation window, display
 * order, images, SEO text and optional taxonomy.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Models
{
    using System;

    public class PimCategoryTree
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Because ParentId is nullable, a node may have no parent.
        /// </summary>
        public Guid? ParentId { get; set; }

        public Guid WebsiteId { get; set; }

        public DateTimeOffset ActivateOn { get; set; }

        /// <summary>
        /// A null DeactivateOn leaves the window open-ended after ActivateOn.
        /// </summary>
        public DateTimeOffset? DeactivateOn { get; set; }

        public int DisplaySequence { get; set; }

        public bool ExcludedFromDynamicRecommendations { get; set; }

        public PimAsset? SmallImageAsset { get; set; }

        public PimAsset? LargeImageAsset { get; set; }

        /// <summary>
        /// The string properties default to empty, so they are non-null unless explicitly set to
        /// null.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string UrlSegment { get; set; } = string.Empty;

        public string MetaDescription { get; set; } = string.Empty;

        public string MetaKeywords { get; set; } = string.Empty;

        public string OpenGraphTitle { get; set; } = string.Empty;

        public PimAsset? OpenGraphImage { get; set; }

        public string OpenGraphUrl { get; set; } = string.Empty;

        public string PageTitle { get; set; } = string.Empty;
        
        public PimCategoryTaxonomy? CategoryTaxonomy { get; set; }
    }
}
