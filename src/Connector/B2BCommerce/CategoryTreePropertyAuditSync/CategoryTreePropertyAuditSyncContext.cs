/*
 * Builds the state shared by a category-tree property audit sync run. The factory loads each
 * product's ErpNumber and Id into a map. It then passes that map, along with the unit of work,
 * entity definition provider and job logger, to the context that the matching handler receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Plugins.Caching.EntityCacheRunners;

namespace Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;

using Jalnotec.Integration.WebService.Interfaces;

public class CategoryTreePropertyAuditSyncContext : ISyncContext
{
	/// <summary>
	/// Starts as an empty map, so reading it is safe even when the context is created directly.
	/// </summary>
	public IReadOnlyDictionary<string, Guid> ExistingEntities { get; set; } = new Dictionary<string, Guid>();
	
	public IUnitOfWork UnitOfWork { get; set; }

	public IEntityDefinitionProvider EntityDefinitionProvider { get; set; }
	public IJobLogger JobLogger { get; set; } = VoidJobLogger.Default;
}

public class CategoryTreePropertyAuditSyncContextFactory : IDataContextFactory<CategoryTreePropertyAuditSyncContext>
{
	/// <summary>
	/// Returns true only for this exact context type, not for subclasses.
	/// </summary>
	public bool CanCreate(Type recordType) => recordType == typeof(CategoryTreePropertyAuditSyncContext);

	public CategoryTreePropertyAuditSyncContext Create(IUnitOfWork unitOfWork, IEntityDefinitionProvider entityDefinitionProvider, IntegrationConnectorSettings integrationConnectorSettings, IEntityCacheRunnerHelper entityCacheRunnerHelper, IJobLogger jobLogger)
	{
		var catalogItems = unitOfWork.GetRepository<Product>().GetTableAsNoTracking();
		// Only ErpNumber and Id are selected before ToDictionary runs the query. Keys that differ
		// only by case, like "X1" and "x1", make it throw.
		var existingCatalogItems = catalogItems.Select(o => new { o.ErpNumber, o.Id })
			.ToDictionary(o => o.ErpNumber, o => o.Id, StringComparer.OrdinalIgnoreCase);

		return new CategoryTreePropertyAuditSyncContext { ExistingEntities = existingCatalogItems, UnitOfWork = unitOfWork, EntityDefinitionProvider = entityDefinitionProvider, JobLogger = jobLogger };
	}
}
