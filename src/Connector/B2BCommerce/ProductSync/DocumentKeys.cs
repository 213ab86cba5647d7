/*
 * Pair of a parent id and a name whose properties have setters, so an instance can change after
 * construction.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct DocumentKeys
    {
        public DocumentKeys(Guid parentId, string name)
        {
            this.ParentId = parentId;
            this.Name = name;
        }

        public Guid ParentId { get; set; }

        public string Name { get; set; }
    }
}
