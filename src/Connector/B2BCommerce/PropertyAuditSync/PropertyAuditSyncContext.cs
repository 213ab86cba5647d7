/*
 * Builds the shared state for the property audit sync. The factory opens the Product table without
 * tracking and maps each ErpNumber to its product Id. It bundles that map with the unit of work,
 * the entity definition provider and the job logger. The other injected dependencies are accepted
 * but not stored.
 */
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync
{
	using global::Jalnotec.Core.SystemSetting.Groups.Integration;
	using global::Jalnotec.Plugins.Caching.EntityCacheRunners;

	public class PropertyAuditSyncContext : ISyncContext
	{
		public IUnitOfWork UnitOfWork { get; set; }

		public IEntityDefinitionProvider EntityDefinitionProvider { get; set; }

		/// <summary>
		/// Defaults to an empty map, so a context created without the factory can still be queried
		/// without a null check.
		/// </summary>
		public IReadOnlyDictionary<string, Guid> ExistingEntities { get; set; } = new Dictionary<string, Guid>();


        /// <summary>
        /// Defaults to VoidJobLogger.Default, so logging calls work even when no logger is
        /// assigned.
        /// </summary>
        public IJobLogger JobLogger { get; set; } = VoidJobLogger.Default;
	}

	public class PropertyAuditSyncContextFactory : IDataContextFactory<PropertyAuditSyncContext>
	{
		/// <summary>
		/// The argument is compared with the context type itself, so this factory answers only for
		/// PropertyAuditSyncContext.
		/// </summary>
		public bool CanCreate(Type recordType) => recordType == typeof(PropertyAuditSyncContext);

		public PropertyAuditSyncContext Create(IUnitOfWork unitOfWork, IEntityDefinitionProvider entityDefinitionProvider,
			IntegrationConnectorSettings integrationConnectorSettings, IEntityCacheRunnerHelper entityCacheRunnerHelper,
			IJobLogger jobLogger)
		{

			// The read is no-tracking, so the products loaded here are only used to build the map
			// and are never saved back.
			var products = unitOfWork.GetRepository<Product>().GetTableAsNoTracking();

            // Keys ignore case, so "ab-1" and "AB-1" are treated as one key. Two products whose
            // ErpNumbers differ only by case make ToDictionary throw, and so does a null
            // ErpNumber.
            var existing = products.Select(o => new { o.ErpNumber, o.Id }).ToDictionary(o => o.ErpNumber, o => o.Id, StringComparer.OrdinalIgnoreCase);

			return new PropertyAuditSyncContext
			{
				ExistingEntities = existing,
				UnitOfWork = unitOfWork,
				EntityDefinitionProvider = entityDefinitionProvider,
				JobLogger = jobLogger
			};
		}
	}
}
