using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
    /// <summary>
    /// The id mappings of one type, looked up both ways: a PIM id gives its commerce id and a
    /// commerce id gives its PIM id. A map keyed by (complex id, PIM id), such as categories per
    /// website, is looked up with the same pair, or with (complex id, commerce id) the other way.
    /// </summary>
    internal class IdMap : IEnumerable<KeyValuePair<Guid, Guid>>
    {
        private readonly Dictionary<(Guid ComplexId, Guid Id), Guid> forward = new Dictionary<(Guid, Guid), Guid>(IdWithComplexKeyComparer.Default);

        private readonly Dictionary<(Guid ComplexId, Guid Id), Guid> reverse = new Dictionary<(Guid, Guid), Guid>(IdWithComplexKeyComparer.Default);

        private readonly Dictionary<Guid, Guid> forwardById = new Dictionary<Guid, Guid>();

        private readonly Dictionary<Guid, Guid> reverseById = new Dictionary<Guid, Guid>();

        public IdMap(IReadOnlyDictionary<Guid, Guid> map, IdMappingType mappingType)
            : this(map.Select(o => new KeyValuePair<(Guid, Guid), Guid>((Guid.Empty, o.Key), o.Value)), mappingType)
        {
        }

        public IdMap(IReadOnlyDictionary<(Guid, Guid), Guid> complexMap, IdMappingType mappingType)
            : this((IEnumerable<KeyValuePair<(Guid, Guid), Guid>>)complexMap, mappingType)
        {
        }

        private IdMap(IEnumerable<KeyValuePair<(Guid ComplexId, Guid Id), Guid>> entries, IdMappingType mappingType)
        {
            this.MappingType = mappingType;
            foreach (var (key, value) in entries)
            {
                this.Add(key, value);
            }
        }

        public IdMappingType MappingType { get; }

        public bool ContainsKey(Guid key) => this.TryGetValue(key, out _, out _);

        /// <summary>
        /// Looks the id up as a PIM id first and then as a commerce id; <paramref name="isReverse"/>
        /// tells that it was found the second way.
        /// </summary>
        public bool TryGetValue(Guid key, out Guid value, out bool isReverse)
        {
            isReverse = !this.forwardById.TryGetValue(key, out value);
            return !isReverse || this.reverseById.TryGetValue(key, out value);
        }

        /// <inheritdoc cref="TryGetValue(Guid, out Guid, out bool)"/>
        public bool TryGetValue((Guid ComplexId, Guid Id) key, out Guid value, out bool isReverse)
        {
            isReverse = !this.forward.TryGetValue(key, out value);
            return !isReverse || this.reverse.TryGetValue(key, out value);
        }

        /// <summary>
        /// Keys are the PIM ids and Values the commerce ids; both may be asked for together.
        /// </summary>
        public TableValueParameterFilter<Guid> AsTableFilter(IdMapTableFilterConversion conversion = IdMapTableFilterConversion.Values)
        {
            var filter = new TableValueParameterFilter<Guid>();
            if (conversion.HasFlag(IdMapTableFilterConversion.Keys))
            {
                filter.UnionWith(this.forwardById.Keys);
            }

            if (conversion.HasFlag(IdMapTableFilterConversion.Values))
            {
                filter.UnionWith(this.forwardById.Values);
            }

            return filter;
        }

        /// <summary>
        /// A new map holding these mappings and the given ones.
        /// </summary>
        public IdMap CreateNewWith(IdMappingCollection mappings)
        {
            return new IdMap(this.forward.Concat(((IEnumerable<IdMapping>)mappings).Select(o => new KeyValuePair<(Guid, Guid), Guid>((o.ComplexId, o.PimId), o.CommerceId))), this.MappingType);
        }

        public IEnumerator<KeyValuePair<Guid, Guid>> GetEnumerator() => this.forward.Select(o => new KeyValuePair<Guid, Guid>(o.Key.Id, o.Value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        private void Add((Guid ComplexId, Guid Id) key, Guid value)
        {
            this.forward[key] = value;
            this.reverse[(key.ComplexId, value)] = key.Id;
            this.forwardById[key.Id] = value;
            this.reverseById[value] = key.Id;
        }
    }
}
