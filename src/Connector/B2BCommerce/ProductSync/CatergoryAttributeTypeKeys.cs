/*
 * Read-only pair of a category id and an attribute type id; default struct equality compares both.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct CatergoryAttributeTypeKeys
    {
        public CatergoryAttributeTypeKeys(Guid categoryId, Guid attributeTypeId)
        {
            this.CategoryId = categoryId;
            this.AttributeTypeId = attributeTypeId;
        }

        public Guid CategoryId { get; }

        public Guid AttributeTypeId { get; }
    }
}
