/*
 * Builds a ProductSyncContext that holds in-memory snapshots of catalog data already in the
 * database, so a product sync can match incoming records against what is stored. CanCreate tells a
 * caller whether this factory serves a given record type, and Create then reads twenty-one tables
 * through the supplied unit of work, one query after another. Each query keeps a few columns and
 * turns them into a dictionary. All the dictionaries, together with the five services passed in,
 * go onto one context object that shares the caller's unit of work. The lookups show the database
 * only as it was when Create ran; this factory never refreshes them.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;
    using System.Linq;

    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Core.Interfaces.Data;
    using Jalnotec.Core.SystemSetting.Groups.Integration;
    using Jalnotec.Data.Entities;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Plugins.Caching.EntityCacheRunners;
    using Jalnotec.Integration.WebService.Interfaces;

    /// <summary>
    /// Has no fields, so each Create call builds its context only from its arguments and the
    /// current database contents.
    /// </summary>
    public class ProductSyncContextFactory : IDataContextFactory<ProductSyncContext>
    {
        public bool CanCreate(Type recordType)
        {
            // Compares types exactly, so a type derived from ProductSyncContext gets false, as
            // does every other type.
            return recordType == typeof(ProductSyncContext);
        }

        /// <summary>
        /// Each ToDictionary call reads its whole source before the next query starts. A repeated
        /// key throws ArgumentException and a null key throws ArgumentNullException, so in either
        /// case Create returns no context. The settings, cache helper, logger and definition
        /// provider are not used here and are only passed through.
        /// </summary>
        public ProductSyncContext Create(IUnitOfWork unitOfWork, IEntityDefinitionProvider entityDefinitionProvider, IntegrationConnectorSettings integrationConnectorSettings, IEntityCacheRunnerHelper entityCacheRunnerHelper, IJobLogger jobLogger)
        {
            // This is the only snapshot whose key is not the row Id.
            var readOnlyRepository = unitOfWork.GetRepository<Product>().GetTableAsNoTracking();

            // Products are keyed by ErpNumber. For example, a row with ErpNumber A100 becomes
            // entities["A100"] = ProductKeys(that row's Id, its ContentManagerId), so the sync can
            // look up a product by ERP number without another query. Two products with the same
            // ErpNumber make this call throw.
            var entities = readOnlyRepository.Select(o => new
                            {
                                o.ErpNumber,
                                o.Id,
                                o.ContentManagerId
                            }).ToDictionary(o => o.ErpNumber, o => new ProductKeys(o.Id, o.ContentManagerId));

            var websiteRepository = unitOfWork.GetRepository<Website>().GetTableAsNoTracking();

            // Maps website Id to Name.
            var websites = websiteRepository.Select(o =>
                             new
                             {
                                 o.Id,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => o.Name);

            var languageRepository = unitOfWork.GetRepository<Language>().GetTableAsNoTracking();

            // Maps language Id to LanguageKeys(LanguageCode, IsDefault), so the default language
            // can be found by scanning the values.
            var languages = languageRepository.Select(o => new
                             {
                                 o.Id,
                                 o.LanguageCode,
                                 o.IsDefault
                             }).ToDictionary(o => o.Id, o => new LanguageKeys(o.LanguageCode, o.IsDefault));

            var categoryRepository = unitOfWork.GetRepository<Category>().GetTableAsNoTracking();

            // Keeps PimCategoryId, WebsiteId and ParentId with each category, so a category's
            // parent chain and website can be followed inside the snapshot by repeated lookups on
            // ParentId.
            var categories = categoryRepository.Select(o => new
                             {
                                 o.Id,
                                 o.PimCategoryId,
                                 o.Name,
                                 o.WebsiteId,
                                 o.ParentId,
                                 o.ContentManagerId
                             }).ToDictionary(o => o.Id, o => new CategoryKeys(o.PimCategoryId, o.Name, o.WebsiteId, o.ParentId, o.ContentManagerId));

            var attributeTypeRepository = unitOfWork.GetRepository<AttributeType>().GetTableAsNoTracking();

            // Maps attribute type Id to Name.
            var attributeTypes = attributeTypeRepository.Select(o => new
                             {
                                 o.Id,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => o.Name);

            var specificationRepository = unitOfWork.GetRepository<Specification>().GetTableAsNoTracking();

            // The SpecificationKeys arguments are in the order CategoryId, ProductId, Name, which
            // differs from the order of the projected fields. Keep the constructor order when
            // editing this call.
            var specifications = specificationRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ProductId,
                                 o.CategoryId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new SpecificationKeys(o.CategoryId, o.ProductId, o.Name));

            var categoryAttributeTypeRepository = unitOfWork.GetRepository<CategoryAttributeType>().GetTableAsNoTracking();

            // Keyed by the link row's own Id, not by the category and attribute type pair. Finding
            // whether a pair exists means scanning the values.
            var categoryAttributeTypes = categoryAttributeTypeRepository.Select(o => new
                             {
                                 o.Id,
                                 o.CategoryId,
                                 o.AttributeTypeId
                             }).ToDictionary(o => o.Id, o => new CatergoryAttributeTypeKeys(o.CategoryId, o.AttributeTypeId));


            var systemListRepository = unitOfWork.GetRepository<SystemList>().GetTableAsNoTracking();

            // Maps system list Id to Name. Each entry in the next snapshot points back here
            // through SystemListId.
            var systemLists = systemListRepository.Select(o => new
                             {
                                 o.Id,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => o.Name);


            var systemListValueRepository = unitOfWork.GetRepository<SystemListValue>().GetTableAsNoTracking();

            // Stores SystemListId with each value, so a value can be resolved to its list through
            // the systemLists dictionary.
            var systemListValues = systemListValueRepository.Select(o => new
                             {
                                 o.Id,
                                 o.SystemListId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new SystemListValueKeys(o.SystemListId, o.Name));


            var productRelatedProductRepository = unitOfWork.GetRepository<ProductRelatedProduct>().GetTableAsNoTracking();

            // Keyed by the relation row Id. ProductId and RelatedProductId are product Ids, not
            // ERP numbers, so they do not match the keys of the products dictionary.
            // SystemListValueId points into systemListValues.
            var productRelatedProducts = productRelatedProductRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ProductId,
                                 o.RelatedProductId,
                                 o.SystemListValueId
                             }).ToDictionary(o => o.Id, o => new ProductRelatedProductKeys(o.ProductId, o.RelatedProductId, o.SystemListValueId));


            var productImageRepository = unitOfWork.GetRepository<ProductImage>().GetTableAsNoTracking();

            // Keeps only the owning product and the SortOrder of each image.
            var productImages = productImageRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ProductId,
                                 o.SortOrder

                             }).ToDictionary(o => o.Id, o => new ProductImageKeys(o.ProductId, o.SortOrder));

            var documentRepository = unitOfWork.GetRepository<Document>().GetTableAsNoTracking();

            // Maps document Id to its ParentId and Name.
            var documents = documentRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ParentId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new DocumentKeys(o.ParentId, o.Name));

            var styleClassRepository = unitOfWork.GetRepository<StyleClass>().GetTableAsNoTracking();

            // Maps style class Id to Name. It is the top of a three-level chain that continues in
            // the next two snapshots.
            var styleClasses = styleClassRepository.Select(o => new
                             {
                                 o.Id,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => o.Name);

            var styleTraitRepository = unitOfWork.GetRepository<StyleTrait>().GetTableAsNoTracking();

            // Each trait carries its StyleClassId, which is a key into styleClasses.
            var styleTraits = styleTraitRepository.Select(o => new
                             {
                                 o.Id,
                                 o.StyleClassId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new StyleTraitKeys(o.StyleClassId, o.Name));

            var styleTraitValueRepository = unitOfWork.GetRepository<StyleTraitValue>().GetTableAsNoTracking();

            // Each value carries its StyleTraitId, which is a key into styleTraits. Going from a
            // value to its class takes two dictionary lookups.
            var styleTraitValues = styleTraitValueRepository.Select(o => new
                             {
                                 o.Id,
                                 o.StyleTraitId,
                                 o.Value
                             }).ToDictionary(o => o.Id, o => new StyleTraitValueKeys(o.StyleTraitId, o.Value));

            var vendorRepository = unitOfWork.GetRepository<Vendor>().GetTableAsNoTracking();

            // Maps vendor Id to VendorNumber rather than to a name.
            var vendors = vendorRepository.Select(o => new
                             {
                                 o.Id,
                                 o.VendorNumber
                             }).ToDictionary(o => o.Id, o => o.VendorNumber);

            var brandRepository = unitOfWork.GetRepository<Brand>().GetTableAsNoTracking();

            // Maps brand Id to Name. Product lines refer to these Ids.
            var brands = brandRepository.Select(o => new
                             {
                                 o.Id,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => o.Name);

            var productLineRepository = unitOfWork.GetRepository<ProductLine>().GetTableAsNoTracking();

            // Stores BrandId with each product line, so the line's brand can be found through the
            // brands dictionary.
            var productLines = productLineRepository.Select(o => new
                             {
                                 o.Id,
                                 o.BrandId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new ProductLineKeys(o.BrandId, o.Name));

            var contentRepository = unitOfWork.GetRepository<Content>().GetTableAsNoTracking();

            // Unlike the other snapshots, this one copies Html and Revision too, so the memory
            // this context uses grows with the total size of all stored HTML content.
            var contents = contentRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ContentManagerId,
                                 o.LanguageId,
                                 o.PersonaId,
                                 o.DeviceType,
                                 o.Html,
                                 o.Revision
                             }).ToDictionary(o => o.Id, o => new ContentKeys(o.ContentManagerId, o.LanguageId, o.PersonaId, o.DeviceType, o.Html, o.Revision));

            var personaRepository = unitOfWork.GetRepository<Persona>().GetTableAsNoTracking();

            // The value for each persona is only its IsDefault flag.
            var personas = personaRepository.Select(o => new
                             {
                                 o.Id,
                                 o.IsDefault
                             }).ToDictionary(o => o.Id, o => o.IsDefault);                             

            var customPropertyRepository = unitOfWork.GetRepository<CustomProperty>().GetTableAsNoTracking();

            // Maps custom property Id to ParentId and Name.
            var customProperties = customPropertyRepository.Select(o => new
                             {
                                 o.Id,
                                 o.ParentId,
                                 o.Name
                             }).ToDictionary(o => o.Id, o => new CustomPropertyKeys(o.ParentId, o.Name));                                 

            // Assigns all twenty-one snapshots and the five passed-in services. UnitOfWork is the
            // same instance the snapshots were read through, so any later work done through the
            // context runs in the caller's unit of work.
            return new ProductSyncContext
                       {
                           ExistingEntities = entities,
                           ExistingWebsites = websites,
                           ExistingLanguages = languages,
                           ExistingCategories = categories,
                           ExistingAttributeTypes = attributeTypes,
                           ExistingDocuments = documents,
                           ExistingCategoryAttributeTypes = categoryAttributeTypes,
                           ExistingSpecifications = specifications,
                           ExistingSystemLists = systemLists,
                           ExistingSystemListValues = systemListValues,
                           ExistingProductRelatedProducts = productRelatedProducts,
                           ExistingProductImages = productImages,
                           ExistingStyleClasses = styleClasses,
                           ExistingStyleTraits = styleTraits,
                           ExistingVendors = vendors,
                           ExistingBrands = brands,
                           ExistingProductLines = productLines,
                           ExistingStyleTraitValues = styleTraitValues,
                           ExistingContents = contents,
                           ExistingPersonas = personas,
                           ExistingCustomProperties = customProperties,
                           EntityDefinitionProvider = entityDefinitionProvider,
                           EntityCacheRunnerHelper = entityCacheRunnerHelper,
                           IntegrationConnectorSettings = integrationConnectorSettings,
                           JobLogger = jobLogger,
                           UnitOfWork = unitOfWork
                       };
            }
    }
}
