/*
 * Looks up, creates and updates catalog entities through one unit of work, which the constructor
 * takes from the factory. The entities are products, categories, brands, attribute values,
 * translations and content revisions. Most lookups search the unit of work's tracked rows first
 * and the stored table second, so an entity inserted earlier in the same batch but not yet saved
 * is found again rather than created twice. Generic creation fills natural-key properties by
 * position and attaches a new content manager when the type has one. Inserts stay pending until a
 * Save, which ProcessPageBreak and the two translation-writing methods call.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Reflection;
using System.Web;
using Jalnotec.Common.Extensions;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Data.Extensions;
using Jalnotec.Data.Repositories.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Microsoft.Data.SqlClient;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jalnotec.Core.Interfaces.Data;

    public class JalnotecPimRefreshEntityManager : IJalnotecPimRefreshEntityManager, IDependency
    {
        /// <summary>
        /// Holds each entity type's natural-key properties, so reflection runs once per type. The
        /// field is static, so every instance shares it; a concurrent dictionary lets several
        /// instances read and write it at once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> naturalKeyProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Category paths are colon-separated names, e.g. "Tools:Drills" is a root "Tools" with a
        /// child "Drills"; empty segments from "::" are dropped.
        /// </summary>
        private static readonly string[] categoryPathSeparator = { ":" };

        private readonly IEntityDefinitionProvider entityDefinitionProvider;

        /// <summary>
        /// Attribute and AttributeValue are written as the Source of translation dictionary rows.
        /// The dictionary query keeps rows whose Source contains "Attribute", which covers both
        /// values. AttributeForCheck is matched against a translation property's ParentTable.
        /// </summary>
        private const string Attribute = "Attribute";
        private const string AttributeValue = "AttributeValue";
        private const string AttributeForCheck = "attribute";

        public JalnotecPimRefreshEntityManager(
            IUnitOfWorkFactory unitOfWorkFactory,
            IEntityDefinitionProvider entityDefinitionProvider)
        {
            // One unit of work serves the manager's whole lifetime, so every method here shares
            // its tracked entities and pending inserts.
            UnitOfWork = unitOfWorkFactory.GetUnitOfWork();
            this.entityDefinitionProvider = entityDefinitionProvider;
        }

        public IUnitOfWork UnitOfWork { get; }

        public EntityDefinitionDto GetEntityDefinition<T>()
            where T : IBusinessObject
        {
            // The definition is looked up by T's type name, limited to the roles the sync handler
            // exposes.
            return this.entityDefinitionProvider.GetByNameForRoles(
                typeof(T).Name,
                ProtobufSyncHandler.EntityDefinitionAccessRoles);
        }

        public T GetEntity<T>(params object[] naturalKeys) where T : class, IBusinessObject
        {
            // Natural keys are passed by position, so their order must match the order
            // CreateEntity assigns them in; GetOrCreateEntity treats a null result as not found.
            return (T)UnitOfWork.GetRepository<T>().GetByNaturalKeyAsBusinessObject(naturalKeys);
        }

        /// <summary>
        /// Builds an instance, sets naturalKeys on its natural-key properties by position, gives it
        /// a new content manager if it has a ContentManager property, and queues the insert. Fewer
        /// keys than the type declares makes SetNaturalKeyProperties index past the array; extra
        /// keys are ignored.
        /// </summary>
        public T CreateEntity<T>(params object[] naturalKeys) where T : class, IBusinessObject
        {
            var objectRepository = UnitOfWork.GetRepository<T>();
            var businessObject = (T)objectRepository.CreateAsBusinessObject();
            SetNaturalKeyProperties(businessObject, naturalKeys);
            SetContentManagerProperty(businessObject);
            objectRepository.InsertAsBusinessObject(businessObject);
            return businessObject;
        }

        public T GetOrCreateEntity<T>(params object[] naturalKeys) where T : class, IBusinessObject
        {
            T entity = GetEntity<T>(naturalKeys);
            if (entity == null)
            {
                entity = CreateEntity<T>(naturalKeys);
            }

            return entity;
        }

        /// <summary>
        /// Any exception from the delete is caught and turned into false, so the caller gets only
        /// success or failure and no error detail.
        /// </summary>
        public bool DeleteEntity<T>(T entity) where T : class, IBusinessObject
        {
            try
            {
                var objectRepository = UnitOfWork.GetRepository<T>();
                objectRepository.DeleteAsBusinessObject(entity);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes existingCollection hold exactly the items of currentCollection, judged by the
        /// collection's Contains. Items that are added are not inserted here. Items that are
        /// removed are also deleted from the repository when deleteEntity is true; otherwise they
        /// are only detached. Example: existing {A, B} and current {B, C} give {B, C}, and A is
        /// deleted only if deleteEntity is set.
        /// </summary>
        public void SyncCollection<T>(ICollection<T> existingCollection, ICollection<T> currentCollection, bool deleteEntity)
            where T : EntityBase
        {
            foreach (var item in currentCollection)
            {
                if (!existingCollection.Contains(item))
                {
                    existingCollection.Add(item);
                }
            }

            // ToList takes the removals as a snapshot before the loop edits existingCollection,
            // which would otherwise be changed while it is being enumerated.
            var itemsToRemove = existingCollection.Where(o => !currentCollection.Contains(o)).ToList();
            var repository = UnitOfWork.GetRepository<T>();
            foreach (var itemToRemove in itemsToRemove)
            {
                existingCollection.Remove(itemToRemove);
                if (deleteEntity)
                {
                    repository.Delete(itemToRemove);
                }
            }
        }

        public Category GetCategory(Guid websiteId, Guid pimCategoryId)
        {
            // An empty website id returns null without querying either source.
            if (websiteId == Guid.Empty)
            {
                return null;
            }

            var entity = this.UnitOfWork.GetRepository<Category>()
                .GetTableLocal().FirstOrDefault(o => o.PimCategoryId == pimCategoryId && o.WebsiteId == websiteId);
            entity ??= this.UnitOfWork.GetRepository<Category>()
                .GetTable().FirstOrDefault(o => o.PimCategoryId == pimCategoryId && o.WebsiteId == websiteId);
            return entity;
        }

        /// <summary>
        /// Returns product attribute values whose AttributeValueId equals the given id.
        /// </summary>
        public ICollection<ProductAttributeValue> GetProductAttributeValuesByAttributeId(Guid attributeId)
        {
            // Tracked and stored rows are both returned; a tracked row comes back from the query
            // as the same instance, so Union lists it once.
            var productAttributeValues = this.UnitOfWork.GetRepository<ProductAttributeValue>()
                .GetTableLocal().Where(o => o.AttributeValueId == attributeId).ToArray();
            productAttributeValues = productAttributeValues.Union(this.UnitOfWork.GetRepository<ProductAttributeValue>()
                .GetTable().Where(o => o.AttributeValueId == attributeId)).ToArray();

            return productAttributeValues;
        }

        public ICollection<Category> GetCategoriesByPimCategoryId(Guid pimCategoryId)
        {
            // Tracked and stored categories are both returned, as for product attribute values.
            var categories = this.UnitOfWork.GetRepository<Category>()
                .GetTableLocal().Where(o => o.PimCategoryId == pimCategoryId).ToArray();
            categories = categories.Union(this.UnitOfWork.GetRepository<Category>()
                .GetTable().Where(o => o.PimCategoryId == pimCategoryId)).ToArray();

            return categories;
        }

        /// <summary>
        /// Resolves a website by id or by name, and either match is enough; tracked rows are
        /// searched before the store. If neither finds one, the map's key is returned unchanged, so
        /// a Guid comes back even for a website that is not stored. Example: key K unknown but name
        /// "Main" belonging to website W gives W.
        /// </summary>
        public Guid GetWebsiteId(KeyValuePair<System.Guid, string> websiteMap)
        {
            var websiteId = this.UnitOfWork.GetRepository<Website>()
                .GetTableLocal().FirstOrDefault(o => o.Id == websiteMap.Key || o.Name == websiteMap.Value)?.Id;
            websiteId ??= this.UnitOfWork.GetRepository<Website>()
                .GetTable().FirstOrDefault(o => o.Id == websiteMap.Key || o.Name == websiteMap.Value)?.Id;
            if (websiteId.HasValue)
            {
                return websiteId.Value;
            }

            return websiteMap.Key;
        }

        /// <summary>
        /// Unlike CreateEntity, this sets no natural keys, only the website and PIM id, and builds
        /// the content manager directly; the insert waits for Save.
        /// </summary>
        public Category CreateCategory(Guid websiteId, Guid pimCategoryId)
        {
            var repository = UnitOfWork.GetRepository<Category>();

            var category = repository.Create();
            category.WebsiteId = websiteId;
            category.PimCategoryId = pimCategoryId;
            category.ContentManager = CreateContentManager<Category>();

            repository.InsertAsBusinessObject(category);

            return category;
        }

        public Category GetOrCreateCategory(Guid websiteId, string categoryName)
        {
            return this.GetOrCreateCategory(websiteId, categoryName, Guid.Empty);
        }

        /// <summary>
        /// Walks the path from the root and finds or creates one category per segment. Each level's
        /// natural key is (website, parent id, name), with the previous level as its parent.
        /// Example: "A:B" resolves A with no parent, then B under A. For the leaf, a non-empty
        /// pimCategoryId is tried first, so a category already holding that id is reused. A path
        /// with no segments returns null.
        /// </summary>
        public Category GetOrCreateCategory(Guid websiteId, string categoryName, Guid pimCategoryId)
        {
            Category parent = null;
            var categoryNameSegments = categoryName.Split(categoryPathSeparator, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < categoryNameSegments.Length; i++)
            {
                var name = categoryNameSegments[i];
                var parentCategory = parent;
                Guid? parentId = parent?.Id;
                if (i == categoryNameSegments.Length - 1)
                {
                    // An empty PIM id (the two-argument overload) names no category, so the leaf
                    // is then looked up by name only.
                    parent = pimCategoryId == Guid.Empty ? null : GetCategory(websiteId, pimCategoryId);
                    // Falls back to the natural key when no category holds the PIM id.
                    parent ??= GetEntity<Category>(websiteId, parentId, name);
                    // A category found by PIM id can sit anywhere in the tree, so it is moved
                    // under the current path's parent; at the root parentCategory is null and
                    // Parent is left as it is, though ParentId is still set below.
                    if (parent != null && parentCategory != null)
                    {
                        parent.Parent = parentCategory;
                    }
                }
                else
                {
                    parent = GetEntity<Category>(websiteId, parentId, name);
                }

                if (parent == null)
                {
                    // A new category takes the segment name as its URL segment and short
                    // description.
                    parent = CreateEntity<Category>(websiteId, parentId, name);
                    parent.UrlSegment = name;
                    parent.ShortDescription = name;
                    parent.Parent = parentCategory;
                }

                // Only the leaf carries the PIM id, when one is given; intermediate levels keep
                // theirs.
                if (i == categoryNameSegments.Length - 1 && pimCategoryId != Guid.Empty)
                {
                    parent.PimCategoryId = pimCategoryId;
                }

                // ParentId is set on every level, whether found or created, so existing categories
                // follow the path; the root gets null.
                parent.ParentId = parentId;
            }

            return parent;
        }

        /// <summary>
        /// Finds a value for the attribute type by text, ignoring case, in tracked rows first. A
        /// match has its text replaced with the given casing, e.g. stored "RED" with value "Red"
        /// leaves one row reading "Red". With no match, a value is created with (attributeId,
        /// value) as natural keys.
        /// </summary>
        public AttributeValue GetOrCreateAttributeValue(Guid attributeId, string value)
        {
            string convertedValue = value.ToLowerInvariant();
            AttributeValue attributeValue = UnitOfWork.GetRepository<AttributeValue>().GetTableLocal().FirstOrDefault(o => o.AttributeTypeId == attributeId && o.Value.Equals(convertedValue, StringComparison.OrdinalIgnoreCase));

            if (attributeValue == null)
            {
                attributeValue = UnitOfWork.GetRepository<AttributeValue>().GetTable().FirstOrDefault(o => o.AttributeTypeId == attributeId && o.Value.Equals(convertedValue, StringComparison.OrdinalIgnoreCase));
            }

            if (attributeValue != null)
            {
               attributeValue.Value = value;
               return attributeValue;
            }

            return CreateEntity<AttributeValue>(attributeId, value);
        }

        /// <summary>
        /// Looks up by name first, then by the URL segment that the database's UrlFriendlyString
        /// function derives from the URL-decoded name. A brand with a different name but a matching
        /// segment is therefore reused and renamed.
        /// </summary>
        public Brand GetOrCreateBrand(string name)
        {
            var brand = GetEntity<Brand>(name);
            if (brand != null)
            {
                return brand;
            }

            var repository = UnitOfWork.GetRepository<Brand>();
            var urlFriendlyStringStoredProcedure = "SELECT [dbo].[UrlFriendlyString] (@url)";
            var parameters = new Collection<IDbDataParameter>()
            {
                new SqlParameter("url", HttpUtility.UrlDecode(name))
            };

            var friendlyUrl = UnitOfWork.DataProvider.SqlExecuteScalar<string>(urlFriendlyStringStoredProcedure, parameters, 90);

            brand = repository.GetTableLocal().FirstOrDefault(o => o.UrlSegment == friendlyUrl);
            brand ??= repository.GetTable().FirstOrDefault(o => o.UrlSegment == friendlyUrl);
            if (brand != null)
            {
                brand.Name = name;
                return brand;
            }

            // A new brand stores the raw name as its URL segment, not the derived one, and links
            // its content manager by id only.
            var contentManager = CreateContentManager<Brand>();
            brand = repository.Create();

            brand.Name = name;
            brand.UrlSegment = name;
            brand.ContentManagerId = contentManager.Id;

            repository.InsertAsBusinessObject(brand);

            return brand;
        }

        /// <summary>
        /// Looks up by existingProductNumber when given, else by erpNumber, and returns the match
        /// without renumbering it. With no match, it creates a product keyed by erpNumber, with
        /// name, URL segment and short description all set to erpNumber.
        /// </summary>
        public Product GetOrCreateProduct(string erpNumber, Guid? pimId, string existingProductNumber)
        {
            // In case if number change, use existing product number to find and update the product
            var product = GetEntity<Product>(existingProductNumber ?? erpNumber);
            if (product == null)
            {
                product = this.CreateEntity<Product>(erpNumber);
                product.Name = erpNumber;
                product.UrlSegment = erpNumber;
                product.ShortDescription = erpNumber;
            }

            return product;
        }

        /// <summary>
        /// Same lookup and creation as the three-argument overload, with no previous number to try.
        /// </summary>
        public Product GetOrCreateProduct(string erpNumber)
        {
            var product = this.GetEntity<Product>(erpNumber);

            if (product == null)
            {
                product = this.CreateEntity<Product>(erpNumber);
                product.Name = erpNumber;
                product.UrlSegment = erpNumber;
                product.ShortDescription = erpNumber;
            }

            return product;
        }

        public ICollection<TranslationProperty> GetTranslationPropertiesByParentId(Guid parentId)
        {
            var repository = UnitOfWork.GetRepository<TranslationProperty>();
            var translationProperties = repository.GetTableLocal().Where(o => o.ParentId == parentId).ToArray();
            // The store is queried only when no tracked property has this parent; if any are
            // tracked, only those are returned.
            if (translationProperties.Length == 0)
            {
                translationProperties = repository.GetTable().Where(o => o.ParentId == parentId).ToArray();
            }

            return translationProperties;
        }

        /// <summary>
        /// Upserts each property by parent table, parent id, name and language. A match gets the
        /// new translated value and modifier, anything else is inserted, and everything is saved in
        /// one call at the end.
        /// </summary>
        public void CreateOrUpdateTranslationProperties(ICollection<TranslationProperty> translationProperties)
        {
            var repository = UnitOfWork.GetRepository<TranslationProperty>();
            foreach (var translationProperty in translationProperties)
            {
                // Need to check if we have item in local, cause of change tracker collection overflow
                var existed = GetTranslationProperty(translationProperty, repository);
                if (existed != null)
                {
                    existed.TranslatedValue = translationProperty.TranslatedValue;
                    existed.ModifiedBy = translationProperty.ModifiedBy;
                }
                else
                {
                    repository.InsertAsBusinessObject(translationProperty);
                }
            }

            UnitOfWork.Save();
        }

        /// <summary>
        /// Copies translations of attribute types and attribute values into translation dictionary
        /// rows keyed by source, keyword and language, creating rows that are missing. All
        /// attribute types and values are first loaded into maps by id, so keywords resolve without
        /// a query per property.
        /// </summary>
        public void CreateOrUpdateTranslationPropertiesToTranslationDictionary()
        {
            var translationPropertyRepository = UnitOfWork.GetRepository<TranslationProperty>();
            var translationDictionaryRepository = UnitOfWork.GetRepository<TranslationDictionary>();
            var attributeTypeRepository = UnitOfWork.GetRepository<AttributeType>();
            var attributeValueRepository = UnitOfWork.GetRepository<AttributeValue>();
            var attributeTypes = attributeTypeRepository.GetTable().ToDictionary(o => o.Id);
            var attributeValues = attributeValueRepository.GetTable().ToDictionary(o => o.Id);
            var updatedDictionaryIds = new List<Guid>();

            // Groups attribute-table translation properties by translated text and language and
            // keeps the most recently modified one from each group. The grouping makes each text
            // and language pair unique, so ToDictionary gets no duplicate key.
            var translationProperties = translationPropertyRepository.GetTable()
                .Where(p => p.ParentTable.Contains(AttributeForCheck)).GroupBy(
                    x => new { x.TranslatedValue, x.LanguageId },
                    (k, o) => o.OrderByDescending(p => p.ModifiedOn).FirstOrDefault()).OfType<TranslationProperty>()
                .OrderByDescending(p => p == null ? default : p.ModifiedOn).ToDictionary(o => System.Tuple.Create(o.TranslatedValue, o.LanguageId));
            // Existing dictionary rows are keyed on source and keyword, compared ignoring case,
            // with a missing language mapped to Guid.Empty.
            var translationDictionary = translationDictionaryRepository.GetTable()
                .Where(o => o.Source.Contains(Attribute)).ToDictionary(
                o => (o.Source, o.Keyword, o.LanguageId ?? Guid.Empty), CaseInsensitiveKeyComparer.Default);

            foreach (var property in translationProperties)
            {
                if (property.Value != null)
                {
                    var keyword = string.Empty;
                    var source = string.Empty;
                    // Only a ParentTable of exactly "attributeType" resolves to an attribute type
                    // name; any other matching table is looked up as an attribute value.
                    if (property.Value.ParentTable == "attributeType")
                    {
                        attributeTypes.TryGetValue(property.Value.ParentId, out var attributeType);
                        keyword = attributeType?.Name ?? string.Empty;
                        source = Attribute;
                    }
                    else
                    {
                        attributeValues.TryGetValue(property.Value.ParentId, out var attributeValue);
                        keyword = attributeValue?.Value ?? string.Empty;
                        source = AttributeValue;
                    }

                    // A parent id that is no longer in the maps, or a blank name or value, gives
                    // an empty keyword and the property is skipped.
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        var dictionaryKey = (source, keyword, property.Value.LanguageId);
                        if (!translationDictionary.TryGetValue(dictionaryKey, out var foundDictionary))
                        {
                            // A new row is built with (language, source, keyword) as natural keys
                            // and added to the map, so later properties with the same key reuse
                            // it.
                            foundDictionary = CreateEntity<TranslationDictionary>(property.Value.LanguageId, source, keyword);
                            translationDictionary.Add(dictionaryKey, foundDictionary);
                        }

                        // Each dictionary row is written at most once per run, by the first
                        // property that reaches it; a later property with the same keyword and
                        // language but other text does not overwrite it.
                        if (!updatedDictionaryIds.Contains(foundDictionary.Id))
                        {
                            foundDictionary.Translation = property.Value.TranslatedValue;
                            updatedDictionaryIds.Add(foundDictionary.Id);
                        }
                    }
                }
            }
            UnitOfWork.Save();
        }

        /// <summary>
        /// Makes sure the content for the default language, persona and device matches the
        /// HTML-decoded html, adding a revision when that content is missing or differs, and
        /// returns it. When languageId is given, the default-language content is left alone and the
        /// same check runs for that language instead. Null html counts as empty, and empty html
        /// never creates a first revision.
        /// </summary>
        public Content GetOrCreateContent(ContentManager contentManager, string html, Guid? languageId = null)
        {
            var languageRepository = UnitOfWork.GetTypedRepository<ILanguageRepository>();
            var personaRepository = UnitOfWork.GetTypedRepository<IPersonaRepository>();
            var defaultLanguage = languageRepository.GetCachedDefault();
            var defaultPersona = personaRepository.GetCachedDefault();
            var defaultDeviceType = ContentManagerHelper.DefaultDeviceType;
            html ??= string.Empty;

            html = HttpUtility.HtmlDecode(html);
            // The newest entry by PublishToProductionOn counts as current; its Revision is passed
            // on so the new revision follows it.
            var lastContent = contentManager.Contents.OrderByDescending(o => o.PublishToProductionOn)
                .FirstOrDefault(o => o.LanguageId == defaultLanguage.Id && o.PersonaId == defaultPersona.Id && o.DeviceType == defaultDeviceType);

            var repository = UnitOfWork.GetRepository<Content>();
            if (ShouldCreateContent(lastContent, html) && !languageId.HasValue)
            {
                lastContent = ContentManagerHelper.CreateContentRevision(repository, defaultLanguage.Id, defaultPersona.Id, contentManager.Id, html, lastContent?.Revision, null);
            }

            if (!languageId.HasValue)
            {
                return lastContent;
            }

            var lastLocalizationContent = contentManager.Contents.OrderByDescending(o => o.PublishToProductionOn)
                .FirstOrDefault(o => o.LanguageId == languageId.Value && o.PersonaId == defaultPersona.Id && o.DeviceType == defaultDeviceType);

            if (ShouldCreateContent(lastLocalizationContent, html))
            {
                lastLocalizationContent = ContentManagerHelper.CreateContentRevision(repository, languageId.Value, defaultPersona.Id, contentManager.Id, html, lastLocalizationContent?.Revision, null);
            }

            return lastLocalizationContent;
        }

        public LanguageDto GetLanguage(string languageCode)
        {
            var languageRepository = UnitOfWork.GetTypedRepository<ILanguageRepository>();

            // The code is matched against cached languages ignoring case; an unknown code yields
            // the default language rather than null.
            return languageRepository.GetCachedLanguages().FirstOrDefault(o => o.LanguageCode.EqualsIgnoreCase(languageCode)) ?? languageRepository.GetCachedDefault();
        }

        /// <summary>
        /// Saving comes before clearing, so queued inserts and edits are written before the unit of
        /// work is reset for the next page.
        /// </summary>
        public void ProcessPageBreak()
        {
            UnitOfWork.Save();
            UnitOfWork.Clear(true);
        }

        /// <summary>
        /// Creates a content manager named after T, e.g. "Brand", and queues its insert.
        /// </summary>
        private ContentManager CreateContentManager<T>()
            where T : class, IBusinessObject
        {
            var contentManagerRepository = UnitOfWork.GetRepository<ContentManager>();
            var contentManager = contentManagerRepository.Create();
            contentManager.Name = typeof(T).Name;
            contentManagerRepository.Insert(contentManager);
            return contentManager;
        }

        /// <summary>
        /// Keys map by position: naturalKeys[0] goes to the first natural-key property and so on,
        /// as in (website, parent id, name) for categories here.
        /// </summary>
        private static void SetNaturalKeyProperties<T>(T entity, params object[] naturalKeys) where T : class, IBusinessObject
        {
            var type = typeof(T);

            if (!naturalKeyProperties.TryGetValue(type, out PropertyInfo[] properties))
            {
                properties = typeof(T).NaturalKeys().ToArray();
                naturalKeyProperties[type] = properties;
            }

            for (var i = 0; i < properties.Length; i++)
            {
                properties[i].SetValue(entity, naturalKeys[i]);
            }
        }

        /// <summary>
        /// Looks for a property named ContentManager, ignoring case. Types without one are left
        /// untouched; types with one get a newly created content manager.
        /// </summary>
        private void SetContentManagerProperty<T>(T entity)
            where T : class, IBusinessObject
        {
            var type = typeof(T);
            var property = type.GetProperties().FirstOrDefault(o => o.Name.EqualsInsensitive("ContentManager"));

            if (property == null)
            {
                return;
            }

            var contentManager = CreateContentManager<T>();
            property.SetValue(entity, contentManager);
        }

        /// <summary>
        /// Finds a translation by parent table, parent id, name and language, searching tracked
        /// rows before the store.
        /// </summary>
        private static TranslationProperty GetTranslationProperty(
            TranslationProperty translationProperty,
            IRepository<TranslationProperty> translationPropertyRepository)
        {
            var existed = translationPropertyRepository.GetTableLocal().FirstOrDefault(o =>
                o.ParentTable == translationProperty.ParentTable &&
                o.ParentId == translationProperty.ParentId &&
                o.Name == translationProperty.Name &&
                o.LanguageId == translationProperty.LanguageId);
            existed ??= translationPropertyRepository.GetTable().FirstOrDefault(o =>
                o.ParentTable == translationProperty.ParentTable &&
                o.ParentId == translationProperty.ParentId &&
                o.Name == translationProperty.Name &&
                o.LanguageId == translationProperty.LanguageId);
            return existed;
        }

        /// <summary>
        /// No content with empty html gives false. No content with non-empty html gives true.
        /// Existing content gives true only when its Html differs, e.g. stored
        /// "&lt;p&gt;a&lt;/p&gt;" against html "&lt;p&gt;a&lt;/p&gt;" gives false.
        /// </summary>
        private static bool ShouldCreateContent(Content? content, string html)
        {
            if (content == null && string.IsNullOrEmpty(html))
            {
                return false;
            }

            if (content == null && !string.IsNullOrEmpty(html))
            {
                return true;
            }

            if (content?.Html != html)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Treats dictionary keys as equal when source and keyword match ignoring case and the
        /// language ids are equal. The hash XORs ordinal ignore-case hashes of source and keyword,
        /// with null counted as empty, and the language's hash.
        /// </summary>
        internal class CaseInsensitiveKeyComparer : IEqualityComparer<(string, string, Guid)>
        {
            public static readonly CaseInsensitiveKeyComparer Default = new CaseInsensitiveKeyComparer();

            public bool Equals((string, string, Guid) x, (string, string, Guid) y)
            {
                return x.Item2.EqualsCaseInsensitive(y.Item2) && x.Item3 == y.Item3 &&
                    x.Item1.EqualsCaseInsensitive(y.Item1);
            }

            public int GetHashCode((string, string, Guid) obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1 ?? string.Empty)
                    ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2 ?? string.Empty)
                    ^ obj.Item3.GetHashCode();
            }
        }
    }
}
