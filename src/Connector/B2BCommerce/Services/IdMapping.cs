/*
 * Pairs a Pim id with a Commerce id, tagged with its mapping type, and is stored as one table row
 * per pair.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System;

    public struct IdMapping
    {
        public Guid PimId { get; set; }

        public Guid CommerceId { get; set; }

        public MappingType MappingType { get; set; }
    }
}
