/*
 * Declares PIM database access for ID mappings, which are read per MappingType and keyed by Guid,
 * and for a product lookup table that can be created, read as a DataSet and saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Connector.B2BCommerce.Services;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

public interface IPimDbDataAccess : IDependency
{
	void EnsurePimProductLookUpTableExists();

	IReadOnlyDictionary<Guid, IdMapping> GetIdMappingsForType(Services.MappingType mappingType);

	DataSet GetProductLookupDictionary();

	void SaveIdMappings(ICollection<IdMapping> idMappings);

	void SaveProductLookup(ICollection<ProductLookup> productLookups);
}
