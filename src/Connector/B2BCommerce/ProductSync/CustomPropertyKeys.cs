/*
 * Read-only pair of a parent id and a name; default struct equality compares both.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct CustomPropertyKeys
    {
        public CustomPropertyKeys(Guid parentId, string name)
        {
            this.ParentId = parentId;
            this.Name = name;
        }

        public Guid ParentId { get; }

        public string Name { get; }
    }
}
