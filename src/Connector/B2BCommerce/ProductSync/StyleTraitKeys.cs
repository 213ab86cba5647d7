/*
 * Read-only pair of a style class id and a trait name.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct StyleTraitKeys
    {
        public StyleTraitKeys(Guid styleClassId, string name)
        {
            this.StyleClassId = styleClassId;
            this.Name = name;
        }

        public Guid StyleClassId { get; }

        public string Name { get; }
    }
}
