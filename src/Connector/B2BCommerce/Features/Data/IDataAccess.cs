using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Common.Extensions;
using Jalnotec.Common.Logging;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Repositories.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using IsolationLevel = System.Data.IsolationLevel;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Data
{
	/// <summary>
	/// Database access for the refresh and publish jobs: data actions, id mappings and product
	/// lookups.
	/// </summary>
	internal interface IDataAccess : ISingletonLifetime
	{
		/// <summary>
		/// Tells whether the given data action has already been recorded.
		/// </summary>
		bool CheckForDataAction(DataActions action);

		int DeleteDataActionsForContext(string context);

		Task<IReadOnlyDictionary<string, Guid>> GetExistingProductsByProductNumber(
			TableValueParameterFilter<string> productNumbers, TableValueParameterFilter<Guid> excludeIds,
			CancellationToken cancellationToken);

		/// <summary>
		/// Keyed by the mapping's complex id (the website id for categories) with its PIM id; each
		/// key maps to a store id.
		/// </summary>
		Task<IReadOnlyDictionary<(Guid ComplexId, Guid PimId), Guid>> GetExistingSyncedItems(
			IdMappingType mappingType, TableValueParameterFilter<Guid>? pimIdsInBatch = null,
			CancellationToken cancellationToken = default);

		DataSet GetProductLookupDictionary();

		/// <summary>
		/// Returns only the ids from possibleIds that match an existing TEntity.
		/// </summary>
		Task<IReadOnlyCollection<Guid>> GetValidIdsForType<TEntity>(TableValueParameterFilter<Guid> possibleIds,
			CancellationToken cancellationToken = default)
			where TEntity : EntityBase;

		void SaveDataAction(DataAction action);

		void SaveIdMappings(IdMappingCollection idMappings);

		void SaveProductLookup(ICollection<ProductLookup> productLookups);

		/// <summary>
		/// The optional map lets items be matched by natural key, with their parent where one is
		/// known.
		/// </summary>
		Task<IdMap> SyncIdsForMappingType(IdMappingType idMapping, DataContext context,
			IReadOnlyDictionary<(Guid PimId, string NaturalKey), Guid>? pimItemsByNaturalKeyWithParentIfAvailable =
				null);
	}

	internal delegate UnitOfWorkHelper UnitOfWorkHelperFactory(IUnitOfWork? unitOfWork);

	/// <summary>
	/// Flags, so Keys and Values can be combined.
	/// </summary>
	[Flags]
	internal enum IdMapTableFilterConversion
	{
		Keys = 1,
		Values = 2
	}

	/// <summary>
	/// The numeric values tell mapping types apart, so do not renumber them.
	/// </summary>
	internal enum IdMappingType
	{
		/// <summary>
		///     Specifies that the type is not known.
		/// </summary>
		NotSet = 0,

		/// <summary>
		///     Specifies that the type is Product.
		/// </summary>
		Product = 1,

		/// <summary>
		///     Specifies that the type is Category.
		/// </summary>
		Category = 2,

		/// <summary>
		///     Specifies that the type is AttributeType.
		/// </summary>
		AttributeType = 3,

		/// <summary>
		///     Specifies that the type is AttributeTypeValue.
		/// </summary>
		AttributeTypeValue = 4,

		/// <summary>
		///     Specifies that the type is Brand.
		/// </summary>
		Brand = 5,

		/// <summary>
		///     Specifies that the type is Vendor.
		/// </summary>
		Vendor = 6,

		/// <summary>
		///     Specifies that the type is ProductLine.
		/// </summary>
		ProductLine = 7
	}

	/// <summary>
	/// The numeric values tell actions apart, so keep them stable.
	/// </summary>
	public enum DataActions
	{
		/// <summary>
		///     The none.
		/// </summary>
		None = 0,

		/// <summary>
		///     The ran property audits.
		/// </summary>
		RanPropertyAudits = 1,

		/// <summary>
		///     The ran category audits.
		/// </summary>
		RanCategoryAudits = 2,

		/// <summary>
		///     The Initialize job cleanup
		/// </summary>
		InitializeJobCleanup = 3
	}

	internal enum DeleteOperation
	{
		WhereMatches,
		WhereDoesNotMatch
	}
}
