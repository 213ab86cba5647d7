/*
 * Read-only pair of an optional system list id and a value name.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct SystemListValueKeys
    {
        public SystemListValueKeys(Guid? systemListId, string name)
        {
            this.SystemListId = systemListId;
            this.Name = name;
        }

        public Guid? SystemListId { get; }

        public string Name { get; }
    }
}
