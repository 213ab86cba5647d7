using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// Compares an id, a parent id and a name; the name is compared without regard to case.
    /// </summary>
    internal class IdWithParentIdWithStringComplexKeyComparer : IEqualityComparer<(Guid, Guid, string)>
    {
        public static readonly IdWithParentIdWithStringComplexKeyComparer Default = new IdWithParentIdWithStringComplexKeyComparer();

        public bool Equals((Guid, Guid, string) x, (Guid, Guid, string) y)
        {
            return x.Item1 == y.Item1 && x.Item2 == y.Item2 && string.Equals(x.Item3, y.Item3, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((Guid, Guid, string) obj)
        {
            return HashCode.Combine(obj.Item1, obj.Item2, obj.Item3.GetHashCodeForString(StringComparison.OrdinalIgnoreCase));
        }
    }
}
