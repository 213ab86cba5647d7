using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// Compares an id with a natural key; the key is compared without regard to case, as natural
    /// keys are matched elsewhere.
    /// </summary>
    internal class IdWithStringComplexKeyComparer : IEqualityComparer<(Guid, string)>
    {
        public static readonly IdWithStringComplexKeyComparer Default = new IdWithStringComplexKeyComparer();

        public bool Equals((Guid, string) x, (Guid, string) y)
        {
            return x.Item1 == y.Item1 && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((Guid, string) obj)
        {
            return HashCode.Combine(obj.Item1, obj.Item2.GetHashCodeForString(StringComparison.OrdinalIgnoreCase));
        }
    }
}
