/*
 * Compares pairs of Guids as keys, treating two pairs as equal only when both items match in
 * order.
 */
using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    internal class IdWithComplexKeyComparer : IEqualityComparer<(Guid, Guid)>
    {
        public bool Equals((Guid, Guid) x, (Guid, Guid) y)
        {
            return x.Item1 == y.Item1 && x.Item2 == y.Item2;
        }

        public int GetHashCode((Guid, Guid) obj)
        {
            // XOR makes swapped pairs hash alike, while Equals still tells them apart.
            return obj.Item1.GetHashCode() ^ obj.Item2.GetHashCode();
        }

        public static readonly IdWithComplexKeyComparer Default = new IdWithComplexKeyComparer();
    }
}
