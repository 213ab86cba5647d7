/*
 * Read-only pair of a style trait id and one of that trait's values.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;

    public struct StyleTraitValueKeys
    {
        public StyleTraitValueKeys(Guid styleTraitId, string value)
        {
            this.StyleTraitId = styleTraitId;
            this.Value = value;
        }

        public Guid StyleTraitId { get; }

        public string Value { get; }
    }
}
