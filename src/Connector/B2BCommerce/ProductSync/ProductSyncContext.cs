/*
 * Holds the shared state for a product sync run as settable properties with no logic of their own:
 * service references, connector settings, a job logger, progress counters, a DataSet and read-only
 * lookup tables. The Guid-keyed lookups start empty, so reading one before it is assigned gives no
 * hits rather than a null reference. Values are assigned from outside the class, and nothing here
 * fills or refreshes them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Plugins.Caching.EntityCacheRunners;

namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
	public class ProductSyncContext : ISyncContext
    {
        /// <summary>
        /// Unlike the Guid-keyed lookups below, this lookup has no initializer, so it is null until
        /// assigned and any read before then throws NullReferenceException.
        /// </summary>
        public IReadOnlyDictionary<string, ProductKeys> ExistingEntities { get; set; }
		/// <summary>
		/// These three service references also start null; only the settings and the logger get
		/// defaults.
		/// </summary>
		public IUnitOfWork UnitOfWork { get; set; }
		public IEntityDefinitionProvider EntityDefinitionProvider { get; set; }
		public IEntityCacheRunnerHelper EntityCacheRunnerHelper { get; set; }
		public IntegrationConnectorSettings IntegrationConnectorSettings { get; set; } = new IntegrationConnectorSettings();
		/// <summary>
		/// Defaults to VoidJobLogger.Default, so logging calls still work when no logger is
		/// supplied.
		/// </summary>
		public IJobLogger JobLogger { get; set; } = VoidJobLogger.Default;

		/// <summary>
		/// Both counters start at 0 and are plain settable ints; nothing here keeps CurrentCount at
		/// or below TotalCount.
		/// </summary>
		public int CurrentCount { get; set; }
		public int TotalCount { get; set; }

		/// <summary>
		/// The IReadOnlyDictionary type stops holders from adding entries through this property,
		/// but the setter lets the whole table be replaced; with the empty default, TryGetValue
		/// returns false until a table is assigned.
		/// </summary>
		public IReadOnlyDictionary<Guid, CategoryKeys> ExistingCategories { get; set; } = new Dictionary<Guid, CategoryKeys>();

		public IReadOnlyDictionary<Guid, ContentKeys> ExistingContents { get; set; } = new Dictionary<Guid, ContentKeys>();

		public IReadOnlyDictionary<Guid, CustomPropertyKeys> ExistingCustomProperties { get; set; } = new Dictionary<Guid, CustomPropertyKeys>();

		public IReadOnlyDictionary<Guid, string> ExistingAttributeTypes { get; set; } = new Dictionary<Guid, string>();

		public IReadOnlyDictionary<Guid, string> ExistingVendors { get; set; } = new Dictionary<Guid, string>();

		public IReadOnlyDictionary<Guid, bool> ExistingPersonas { get; set; } = new Dictionary<Guid, bool>();

		public IReadOnlyDictionary<Guid, string> ExistingBrands { get; set; } = new Dictionary<Guid, string>();

        public IReadOnlyDictionary<Guid, ProductLineKeys> ExistingProductLines { get; set; } = new Dictionary<Guid, ProductLineKeys>();

        public IReadOnlyDictionary<Guid, string> ExistingStyleClasses { get; set; } = new Dictionary<Guid, string>();

		public IReadOnlyDictionary<Guid, LanguageKeys> ExistingLanguages { get; set; } = new Dictionary<Guid, LanguageKeys>();

		public IReadOnlyDictionary<Guid, string> ExistingWebsites { get; set; } = new Dictionary<Guid, string>();

		public IReadOnlyDictionary<Guid, CatergoryAttributeTypeKeys> ExistingCategoryAttributeTypes { get; set; } = new Dictionary<Guid, CatergoryAttributeTypeKeys>();

		public IReadOnlyDictionary<Guid, SpecificationKeys> ExistingSpecifications { get; set; } = new Dictionary<Guid, SpecificationKeys>();

		public IReadOnlyDictionary<Guid, string> ExistingSystemLists { get; set; } = new Dictionary<Guid, string>();

		public IReadOnlyDictionary<Guid, ProductImageKeys> ExistingProductImages { get; set; } = new Dictionary<Guid, ProductImageKeys>();

		public IReadOnlyDictionary<Guid, DocumentKeys> ExistingDocuments { get; set; } = new Dictionary<Guid, DocumentKeys>();

        public IReadOnlyDictionary<Guid, ProductRelatedProductKeys> ExistingProductRelatedProducts { get; set; } = new Dictionary<Guid, ProductRelatedProductKeys>();

        public IReadOnlyDictionary<Guid, SystemListValueKeys> ExistingSystemListValues { get; set; } = new Dictionary<Guid, SystemListValueKeys>();

        public IReadOnlyDictionary<Guid, StyleTraitKeys> ExistingStyleTraits { get; set; } = new Dictionary<Guid, StyleTraitKeys>();

        public IReadOnlyDictionary<Guid, StyleTraitValueKeys> ExistingStyleTraitValues { get; set; } = new Dictionary<Guid, StyleTraitValueKeys>();

        /// <summary>
        /// Starts as a DataSet with no tables, so a table has to be added before it can be indexed.
        /// </summary>
        public DataSet DataSet { get; set; } = new DataSet();
    }
}
