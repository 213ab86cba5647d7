/*
 * Runs a refresh from the PIM within one unit of work. It swaps in a data provider configuration
 * with change tracking, proxy creation and lazy loading turned off, and keeps the previous one.
 * Properties, variant types and categories are then applied in that order inside a single
 * read-uncommitted transaction. Products are handled afterwards only when the rewrite feature flag
 * is on. The saved configuration is put back at the end, or in the catch before rethrowing, and
 * every step shares the same unit of work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;

internal sealed class ProtobufSyncHandler : IProtobufSyncHandler, Core.Interfaces.Dependency.IDependency
{
	/// <summary>
	/// Roles passed when looking up the Product entity definition.
	/// </summary>
	internal static readonly List<string> EntityDefinitionAccessRoles = new() { "ISC_Admin" };
	private readonly UnitOfWorkHelperFactory unitOfWorkHelperFactory;
	private readonly Core.ApplicationDictionary.IEntityDefinitionProvider entityDefinitionProvider;
	private readonly HttpConnectionHandler httpConnectionHandler;
	private readonly IDataAccess pimDbDataAccess;
	private readonly IUnitOfWorkFactory unitOfWorkFactory;

	/// <summary>
	/// Passes null for the helper factory, so the default factory set in the internal constructor
	/// is used.
	/// </summary>
	public ProtobufSyncHandler(IUnitOfWorkFactory unitOfWorkFactory, IDataAccess pimDbDataAccess,
		Core.ApplicationDictionary.IEntityDefinitionProvider entityDefinitionProvider,
		HttpConnectionHandler httpConnectionHandler) : this(
		unitOfWorkFactory, pimDbDataAccess, entityDefinitionProvider, httpConnectionHandler, null)
	{
	}

	internal ProtobufSyncHandler(IUnitOfWorkFactory unitOfWorkFactory, IDataAccess pimDbDataAccess,
		Core.ApplicationDictionary.IEntityDefinitionProvider entityDefinitionProvider,
		HttpConnectionHandler httpConnectionHandler, UnitOfWorkHelperFactory? unitOfWorkHelperFactory = null)
	{
		this.unitOfWorkFactory = unitOfWorkFactory;
		this.pimDbDataAccess = pimDbDataAccess;
		this.httpConnectionHandler = httpConnectionHandler;
		this.entityDefinitionProvider = entityDefinitionProvider;
		// Unless another factory is supplied through the internal constructor, each unit of work
		// is wrapped in a new UnitOfWorkHelper.
		this.unitOfWorkHelperFactory = unitOfWorkHelperFactory ??
		                               (roUnitOfWork => new UnitOfWorkHelper(roUnitOfWork));
	}

	/// <summary>
	/// Properties, variant types and categories are applied in one transaction; any failure rolls
	/// back, puts the previous data provider configuration back, logs and rethrows.
	/// </summary>
	public async Task Handle(DataContext context, IEndpointRequest baseRequest)
	{
		context.Prepare();
		var unitOfWork = unitOfWorkFactory.GetUnitOfWork();
		// The configuration is swapped before the helper and transaction are created, so every
		// step below runs with tracking, proxies and lazy loading off.
		var previousConfig = CreateNewConfigAndReturnPrevious(unitOfWork);

		var unitOfWorkHelper = unitOfWorkHelperFactory(unitOfWork);
		using var transaction = unitOfWorkHelper.BeginTransaction(IsolationLevel.ReadUncommitted);
		try
		{
			await ProcessPropertiesHandler.ProcessProperties(context, unitOfWorkHelper, pimDbDataAccess);
			// Variant types receive the raw unit of work, while properties and categories receive
			// the helper.
			await ProcessStyleClassesAndTraitsHandler.ProcessVariantTypes(context, unitOfWork);
			await ProcessCategoriesHandler.ProcessCategories(context, unitOfWorkHelper, pimDbDataAccess);
			transaction.Commit();
		}
		catch (Exception ex)
		{
			transaction.Rollback();
			unitOfWork.DataProvider.SetConfiguration(previousConfig);
			context.Logger.Error(ex.ToString());
			throw;
		}

		// Product processing runs after the commit, so it is outside the transaction and the
		// rollback above.
		if (context.FeatureFlags.IsRewriteEnabled())
		{
			var propDefinitions = entityDefinitionProvider
				.GetByNameForRoles(typeof(Product).Name, EntityDefinitionAccessRoles).Properties
				.ToDictionarySkippingDuplicates(o => o.Name, o => o);
			await ProcessProductsHandler.Handle(context, baseRequest, httpConnectionHandler, unitOfWorkHelper, pimDbDataAccess);
		}

		unitOfWork.DataProvider.SetConfiguration(previousConfig);
	}

	internal static Core.Interfaces.Data.IDataProviderConfiguration CreateNewConfigAndReturnPrevious(
		IUnitOfWork unitOfWork) // see other usages of data provider configuration for explanation
	{
		// The current configuration is captured before it is replaced so the caller can restore
		// it. The replacement copies the current configuration and changes only the three flags.
		var result = unitOfWork.DataProvider.GetConfiguration();
		unitOfWork.DataProvider.SetConfiguration(new DataProviderConfiguration(unitOfWork.DataProvider.GetConfiguration())
		{
			ChangeTrackingEnabled = false,
			ProxyCreationEnabled = false,
			LazyLoadingEnabled = false
		});
		return result;
	}
}
