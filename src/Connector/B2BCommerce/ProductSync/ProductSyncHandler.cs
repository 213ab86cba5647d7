namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Jalnotec.Data.Entities;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.Models;

    /// <summary>
    /// Flattens every record in a batch into per-kind lists of entities. Entries are gathered in
    /// dictionary enumeration order and are never deduplicated, so an entity shared by several
    /// records appears once per record.
    /// </summary>
    internal class ProductSyncHandler : IDataSyncHandler<ProductSyncRecord, ProductSyncContext>
    {
        public SyncResult HandleSync(IReadOnlyDictionary<string, ProductSyncRecord> syncRecords, ProductSyncContext syncContext)
        {
            syncContext.EntityCacheRunnerHelper.GetDataProvider();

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
            // Each entry is a key/value pair, and only the value (the sync record) is read. The
            // record key plays no part in what gets collected.
            foreach (var key in syncRecords)
            {
                // Category collections on the record, product, attribute and style lists are
                // dereferenced without null checks. A record must therefore supply them, even if
                // empty.
                categories.AddRange(key.Value.Categories);
                foreach (var category in key.Value.Categories)
                {
                    categoryAttributeTypes.AddRange(category.CategoryAttributeTypes);
                    foreach (var categoryAttributeType in category.CategoryAttributeTypes)
                    {
                        categoryAttributeTypesAttributeTypes.Add(categoryAttributeType.AttributeType);
                    }
                }

                attributesValues.AddRange(key.Value.Product.AttributeValues);
                foreach (var value in key.Value.Product.AttributeValues)
                {
                    attributeValuesAttributeType.Add(value.AttributeType);
                }

                inactiveSpecifications.AddRange(key.Value.InactiveSpecifications);
                // The count check only skips an empty AddRange. The loop further down walks the
                // same Specifications collection either way.
                if (key.Value.Product.Specifications.Count > 0)
                {
                    specifications.AddRange(key.Value.Product.Specifications);
                }

                // Vendor, Brand and ProductLine are optional on a product. Null references are
                // kept out of their lists.
                if (key.Value.Product.Vendor != null)
                {
                    vendors.Add(key.Value.Product.Vendor);
                }

                if (key.Value.Product.Brand != null)
                {
                    brands.Add(key.Value.Product.Brand);
                }

                if (key.Value.Product.ProductLine != null)
                {
                    productLines.Add(key.Value.Product.ProductLine);
                }

                contentsToRemove.AddRange(key.Value.ContentsToDelete);
                styleTraitValuesToRemove.AddRange(key.Value.StyleTraitValuesToDelete);
                customProperties.AddRange(key.Value.CustomProperties);
                // Specifications without a ContentManager add nothing to contentManagers or
                // specificationContent. For those that have one, its Contents are assumed
                // non-null.
                foreach (var specification in key.Value.Product.Specifications)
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

                // The product's own ContentManager joins the same list as the specification ones.
                // Its Contents are gathered separately, further down.
                if (key.Value.Product.ContentManager != null)
                {
                    contentManagers.Add(key.Value.Product.ContentManager);
                }

                foreach (var relatedProduct in key.Value.ProductsForRelatedProducts)
                {
                    // A related product with no ContentManagerId gets a new random Guid, so each
                    // call produces a different id for it. One ContentManager is added per related
                    // product, even when several share the same id.
                    contentManagers.Add(new ContentManager { Id = relatedProduct.ContentManagerId ?? Guid.NewGuid() });
                }

                styleTraitValueStyleClasses.AddRange(key.Value.StyleTraitValueStyleClasses);
                styleTraits.AddRange(key.Value.StyleTraits);
                addStyleTraitValues.AddRange(key.Value.AddStyleTraitValues);
                if (key.Value.Product.StyleTraitValues != null)
                {
                    styleTraitValues.AddRange(key.Value.Product.StyleTraitValues);
                }

                productPropertyValue.AddRange(key.Value.ProductPropertyValue);
                products.Add(key.Value.Product);
                systemLists.AddRange(key.Value.SystemLists);
                productsForRelatedProducts.AddRange(key.Value.ProductsForRelatedProducts);
                // A style parent goes into productsForRelatedProducts next to the related products.
                // Its StyleClass is added only when set.
                if (key.Value.Product.StyleParent != null)
                {
                    productsForRelatedProducts.Add(key.Value.Product.StyleParent);
                    if (key.Value.Product.StyleParent.StyleClass != null)
                    {
                        styleTraitValueStyleClasses.Add(key.Value.Product.StyleParent.StyleClass);
                    }
                }

                if (key.Value.Product.StyleTraitValues?.Any() == true)
                {
                    styleTraitValues.AddRange(key.Value.Product.StyleTraitValues);
                }

                if (key.Value.Product.ProductRelatedProducts.Any())
                {
                    productRelatedProducts.AddRange(key.Value.Product.ProductRelatedProducts);
                }

                if (key.Value.Product.ProductImages.Any())
                {
                    productImages.AddRange(key.Value.Product.ProductImages);
                }

                if (key.Value.Product.Documents.Any())
                {
                    documents.AddRange(key.Value.Product.Documents);
                }

                styleClasses.AddRange(key.Value.StyleClasses);
                // Traits are gathered from every style class of the record, in addition to the
                // record's own StyleTraits list.
                foreach (var styleClass in key.Value.StyleClasses)
                {
                    styleTraitValuesStyleTraits.AddRange(styleClass.StyleTraits);
                }

                // Both the ContentManager and its Contents may be null here. Either case leaves
                // contents unchanged for this record.
                if (key.Value.Product.ContentManager != null && key.Value.Product.ContentManager.Contents != null)
                {
                    contents.AddRange(key.Value.Product.ContentManager.Contents);
                }

                categoryProduct.AddRange(key.Value.Product.Categories);
                // Translation changes of each kind are appended per record without merging. The
                // same property can therefore appear more than once across the batch.
                productChanges.AddRange(key.Value.ProductPropertyTranslations);
                productImageChanges.AddRange(key.Value.ProductImagePropertyTranslations);
                productSpecificationContentChanges.AddRange(key.Value.ProductSpecificationContentTranslations);
                productSpecificationPropertyChanges.AddRange(key.Value.ProductSpecificationPropertyTranslations);
                productContentChanges.AddRange(key.Value.ProductContentTranslations);
                contentsToRemove.AddRange(key.Value.ContentsToDelete);
                styleTraitValuesToRemove.AddRange(key.Value.StyleTraitValuesToDelete);
            }

            // This returns success for every input, including an empty dictionary. Nothing
            // gathered above decides the result.
            return new SyncResult { IsSuccess = true };
        }
    }
}
