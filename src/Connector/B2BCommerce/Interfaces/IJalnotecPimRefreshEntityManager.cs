/*
 * Contract for finding and creating store entities during a PIM refresh, all through one exposed
 * unit of work. Generic members locate business objects by natural-key values passed in order.
 * GetEntity returns a nullable result, CreateEntity builds a new entity, and GetOrCreateEntity
 * combines the two. Specific members cover categories per website and PIM id, attribute values,
 * brands, products, content, languages and translation properties.
 */
using System;
using System.Collections.Generic;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Interfaces
{
	public interface IJalnotecPimRefreshEntityManager : IDependency
	{
		IUnitOfWork UnitOfWork { get; }

		T? GetEntity<T>(params object[] naturalKeys) 
			where T : class, IBusinessObject;

		T CreateEntity<T>(params object[] naturalKeys) 
			where T : class, IBusinessObject;

		T GetOrCreateEntity<T>(params object[] naturalKeys) 
			where T : class, IBusinessObject;

		bool DeleteEntity<T>(T entity) 
			where T : class, IBusinessObject;

		void SyncCollection<T>(ICollection<T> existingCollection, ICollection<T> currentCollection,
			bool deleteEntity)
			where T : EntityBase;

		Category? GetCategory(Guid websiteId, Guid pimCategoryId);

		Guid GetWebsiteId(KeyValuePair<Guid, string> websiteMap);

		Category? CreateCategory(Guid websiteId, Guid pimCategoryId);

		Category? GetOrCreateCategory(Guid websiteId, string categoryName);

		Category? GetOrCreateCategory(Guid websiteId, string categoryName, Guid pimCategoryId);

		AttributeValue? GetOrCreateAttributeValue(Guid attributeId, string value);

		Brand? GetOrCreateBrand(string name);

		/// <summary>
		/// Overload that adds a PIM id and an optional existing product number alongside the ERP
		/// number.
		/// </summary>
		Product? GetOrCreateProduct(string erpNumber, Guid? pimId, string? existingProductNumber);

		Product? GetOrCreateProduct(string erpNumber);

		Content? GetOrCreateContent(ContentManager contentManager, string html, Guid? languageId = null);

		LanguageDto GetLanguage(string languageCode);

		void ProcessPageBreak();
		
		ICollection<Category> GetCategoriesByPimCategoryId(Guid pimCategoryId);
		
		void CreateOrUpdateTranslationProperties(ICollection<TranslationProperty> translationProperties);
		
		void CreateOrUpdateTranslationPropertiesToTranslationDictionary();
		
		ICollection<TranslationProperty> GetTranslationPropertiesByParentId(Guid id);
		
		ICollection<ProductAttributeValue> GetProductAttributeValuesByAttributeId(Guid attributeId);
		
		EntityDefinitionDto GetEntityDefinition<T>() where T : IBusinessObject;
	}
}
