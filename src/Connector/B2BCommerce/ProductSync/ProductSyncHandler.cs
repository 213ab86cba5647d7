/*
 * Flattens a batch of product sync records into per-entity lists. For each record it copies the
 * product, its categories, attribute values, specifications, vendor, brand, product line, style
 * data, content managers, related products and translation changes into lists local to the call.
 * HandleSync is the single entry point: it takes the records keyed by string, reads only their
 * values, and uses the context only to request a data provider from its entity cache runner
 * helper. The class has no fields, so no state is shared between calls. When every record has been
 * walked, it reports success.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jalnotec.Data.Entities;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.Models;

    /// <summary>
    /// Each HandleSync call starts from empty lists, so one call cannot see records gathered by
    /// another.
    /// </summary>
    internal class ProductSyncHandler : IDataSyncHandler<ProductSyncRecord, ProductSyncContext>
    {
        /// <summary>
        /// The keys of syncRecords are never read; only the ProductSyncRecord values are walked, in
        /// the dictionary's enumeration order, which sets the order in which items land in each
        /// list. An empty dictionary skips the loop and still yields a success result.
        /// </summary>
        public SyncResult HandleSync(IReadOnlyDictionary<string, ProductSyncRecord> syncRecords, ProductSyncContext syncContext)
        {
            syncContext.EntityCacheRunnerHelper.GetDataProvider();

            // There is one list per entity kind, and nested entities are flattened; for example,
            // categoryAttributeTypesAttributeTypes gathers the AttributeType of every
            // CategoryAttributeType of every category across all records.
            var categories = new List<Category>();
            var categoryAttributeTypes = new List<CategoryAttributeType>();
            var categoryAttributeTypesAttributeTypes = new List<AttributeType>();
            var attributesValues = new List<AttributeValue>();
            var attributeValuesAttributeType = new List<AttributeType>();
            var styleClasses = new List<StyleClass>();
            var styleTraitValueStyleClasses = new List<StyleClass>();
            var styleTraitValuesStyleTraits = new List<StyleTrait>();
            var styleTraits = new List<StyleTrait>();
            var styleTraitValues = new List<StyleTraitValue>();
            var addStyleTraitValues = new List<StyleTraitValue>();
            var systemLists = new List<SystemList>();
            var specifications = new List<Specification>();
            var inactiveSpecifications = new List<Specification>();
            var products = new List<Product>();
            var productRelatedProducts = new List<ProductRelatedProduct>();
            var productPropertyValue = new List<Product>();
            var productsForRelatedProducts = new List<Product>();
            var vendors = new List<Vendor>();
            var brands = new List<Brand>();
            var productLines = new List<ProductLine>();
            var documents = new List<Document>();
            var productImages = new List<ProductImage>();
            var contentsToRemove = new List<Guid>();
            var styleTraitValuesToRemove = new List<Guid>();
            var contentManagers = new List<ContentManager>();
            var contents = new List<Content>();
            var specificationContent = new List<Content>();
            var customProperties = new List<CustomProperty>();
            var categoryProduct = new List<Category>();
            var productChanges = new List<ProductPropertyTranslation>();
            var productImageChanges = new List<ProductImagePropertyTranslation>();
            var productSpecificationContentChanges = new List<ProductSpecificationContentTranslation>();
            var productSpecificationPropertyChanges = new List<ProductSpecificationPropertyTranslation>();
            var productContentChanges = new List<ProductContentTranslation>();
            // Most collections on a record and its Product are read with AddRange or foreach and
            // no null check, so a null there throws and ends the sync without a result; only the
            // members tested below may be null.
            foreach (var entry in syncRecords)
            {
                categories.AddRange(entry.Value.Categories);
                foreach (var category in entry.Value.Categories)
                {
                    categoryAttributeTypes.AddRange(category.CategoryAttributeTypes);
                    // With two categories carrying three and one attribute types,
                    // categoryAttributeTypes gains four items and
                    // categoryAttributeTypesAttributeTypes gains the four matching AttributeType
                    // references, with any null ones included as they are.
                    foreach (var categoryAttributeType in category.CategoryAttributeTypes)
                    {
                        categoryAttributeTypesAttributeTypes.Add(categoryAttributeType.AttributeType);
                    }
                }

                attributesValues.AddRange(entry.Value.Product.AttributeValues);
                foreach (var value in entry.Value.Product.AttributeValues)
                {
                    attributeValuesAttributeType.Add(value.AttributeType);
                }

                inactiveSpecifications.AddRange(entry.Value.InactiveSpecifications);
                if (entry.Value.Product.Specifications.Count > 0)
                {
                    specifications.AddRange(entry.Value.Product.Specifications);
                }

                // Vendor, brand and product line are optional single references, and these null
                // checks keep nulls out of their lists.
                if (entry.Value.Product.Vendor != null)
                {
                    vendors.Add(entry.Value.Product.Vendor);
                }

                if (entry.Value.Product.Brand != null)
                {
                    brands.Add(entry.Value.Product.Brand);
                }

                if (entry.Value.Product.ProductLine != null)
                {
                    productLines.Add(entry.Value.Product.ProductLine);
                }

                contentsToRemove.AddRange(entry.Value.ContentsToDelete);
                styleTraitValuesToRemove.AddRange(entry.Value.StyleTraitValuesToDelete);
                customProperties.AddRange(entry.Value.CustomProperties);
                // Only specifications that have a ContentManager contribute here; that manager
                // joins contentManagers alongside the product's own, and each of its Contents is
                // copied to specificationContent. Contents itself is not null-checked in this
                // loop.
                foreach (var specification in entry.Value.Product.Specifications)
                {
                    if (specification.ContentManager != null)
                    {
                        contentManagers.Add(specification.ContentManager);
                        foreach (var content in specification.ContentManager.Contents)
                        {
                            specificationContent.Add(content);
                        }
                    }
                }

                if (entry.Value.Product.ContentManager != null)
                {
                    contentManagers.Add(entry.Value.Product.ContentManager);
                }

                foreach (var relatedProduct in entry.Value.ProductsForRelatedProducts)
                {
                    // Related products supply only a placeholder ContentManager holding an Id.
                    // When ContentManagerId is null, a new Guid is generated, so the same unlinked
                    // related product gets a different Id on every call.
                    contentManagers.Add(new ContentManager { Id = relatedProduct.ContentManagerId ?? Guid.NewGuid() });
                }

                styleTraitValueStyleClasses.AddRange(entry.Value.StyleTraitValueStyleClasses);
                styleTraits.AddRange(entry.Value.StyleTraits);
                addStyleTraitValues.AddRange(entry.Value.AddStyleTraitValues);
                // StyleTraitValues is one of the few product collections that is allowed to be
                // null.
                if (entry.Value.Product.StyleTraitValues != null)
                {
                    styleTraitValues.AddRange(entry.Value.Product.StyleTraitValues);
                }

                productPropertyValue.AddRange(entry.Value.ProductPropertyValue);
                products.Add(entry.Value.Product);
                systemLists.AddRange(entry.Value.SystemLists);
                productsForRelatedProducts.AddRange(entry.Value.ProductsForRelatedProducts);
                // A style parent goes into productsForRelatedProducts next to the related products.
                // Its StyleClass is added only when set.
                if (entry.Value.Product.StyleParent != null)
                {
                    productsForRelatedProducts.Add(entry.Value.Product.StyleParent);
                    if (entry.Value.Product.StyleParent.StyleClass != null)
                    {
                        styleTraitValueStyleClasses.Add(entry.Value.Product.StyleParent.StyleClass);
                    }
                }

                if (entry.Value.Product.StyleTraitValues?.Any() == true)
                {
                    styleTraitValues.AddRange(entry.Value.Product.StyleTraitValues);
                }

                if (entry.Value.Product.ProductRelatedProducts.Any())
                {
                    productRelatedProducts.AddRange(entry.Value.Product.ProductRelatedProducts);
                }

                if (entry.Value.Product.ProductImages.Any())
                {
                    productImages.AddRange(entry.Value.Product.ProductImages);
                }

                if (entry.Value.Product.Documents.Any())
                {
                    documents.AddRange(entry.Value.Product.Documents);
                }

                styleClasses.AddRange(entry.Value.StyleClasses);
                foreach (var styleClass in entry.Value.StyleClasses)
                {
                    styleTraitValuesStyleTraits.AddRange(styleClass.StyleTraits);
                }

                // Unlike the specification loop, this step checks the product's Contents for null
                // before copying, so a manager without contents adds nothing here.
                if (entry.Value.Product.ContentManager != null && entry.Value.Product.ContentManager.Contents != null)
                {
                    contents.AddRange(entry.Value.Product.ContentManager.Contents);
                }

                // Per-language change sets for product properties, images, specification content,
                // specification properties and content are collected into separate lists by kind.
                categoryProduct.AddRange(entry.Value.Product.Categories);
                productChanges.AddRange(entry.Value.ProductPropertyTranslations);
                productImageChanges.AddRange(entry.Value.ProductImagePropertyTranslations);
                productSpecificationContentChanges.AddRange(entry.Value.ProductSpecificationContentTranslations);
                productSpecificationPropertyChanges.AddRange(entry.Value.ProductSpecificationPropertyTranslations);
                productContentChanges.AddRange(entry.Value.ProductContentTranslations);
                contentsToRemove.AddRange(entry.Value.ContentsToDelete);
                styleTraitValuesToRemove.AddRange(entry.Value.StyleTraitValuesToDelete);
            }

            // This is reached only when the loop finishes without throwing, and only IsSuccess is
            // set on the result.
            return new SyncResult { IsSuccess = true };
        }
    }
}
