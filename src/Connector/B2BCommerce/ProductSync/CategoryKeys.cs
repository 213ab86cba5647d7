/*
 * Read-only value grouping a category's optional PIM id, name, website, optional parent and
 * optional content manager id; default struct equality compares all five, so keys match only when
 * every part agrees.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct CategoryKeys
    {
        public CategoryKeys(Guid? pimCategoryId, string name, Guid websiteId, Guid? parentId, Guid? contentManagerId)
        {
            this.PimCategoryId = pimCategoryId;
            this.Name = name;
            this.WebsiteId = websiteId;
            this.ParentId = parentId;
            this.ContentManagerId = contentManagerId;
        }

        public Guid? PimCategoryId { get; }

        public string Name { get; }

        public Guid WebsiteId { get; }

        public Guid? ParentId { get; }

        public Guid? ContentManagerId { get; }
    }
}
