/*
 * Holds one result set from the PIM data layer so that its records can be looked up by Guid. The
 * constructor copies the Total count and the Context from the result, and indexes the Items by
 * their Id. GetEntityRecordForId gives a strict lookup that throws when an id is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
    public class EntityCollection<TRecord, TRecordContext>
		where TRecord : class, IConvertToByteArray, ISyncContractWithEndpoint, new()
		where TRecordContext : IConvertToByteArray, new()
	{
		public EntityCollection(ResultSetWithContextProto<TRecord, TRecordContext> result)
		{
			Context = result.Context;
			// ToDictionary throws if two items share the same Id, so a result set with a repeated
			// Id cannot be wrapped.
			Entities = result.Items.ToDictionary(o => o.Id);
			Total = result.Total;
		}

		public long Total { get; }

		public TRecordContext Context { get; }

		public IReadOnlyDictionary<Guid, TRecord> Entities { get; }

		public TRecord GetEntityRecordForId(Guid id)
		{
			// Code that calls this method expects the record to exist, so a missing id raises an
			// ArgumentException with the id in its message rather than returning null.
			if (!Entities.TryGetValue(id, out var value))
			{
				throw new ArgumentException($"Unable to locate entity for id: {id}");
			}

			return value;
		}
	}
}
