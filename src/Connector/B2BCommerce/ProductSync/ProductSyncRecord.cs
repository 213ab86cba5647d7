/*
 * Defines the product sync record and the translation rows it carries. ProductSyncRecord is
 * identified by its ERP number through GetNaturalKey, which DataConverter uses as the dictionary
 * key. Around it are string constants and collections of data entities for categories, style
 * traits, specifications, related products and translations. The five translation classes are flat
 * string holders tied to a product number and a language.
 */
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.ProductSync
{
    using System;
    using System.Collections.Generic;
    using Jalnotec.Data.Entities;

    /// <summary>
    /// Being a record, it gets value equality over its properties, but the collection properties
    /// are compared by reference. A with-expression copy also shares the same collection instances.
    /// </summary>
    public record ProductSyncRecord : ISyncRecord
    {
        /// <summary>
        /// Each constant's value is its own name without the leading underscore, for example
        /// _Category is "Category".
        /// </summary>
        public const string _Category = "Category";
        public const string _CategoryName = "CategoryName";
        public const string _CategoryAttribute = "CategoryAttribute";

        public const string _Product = "Product";
        public const string _ProductProperty = "ProductProperty";

        public const string _CategoryProduct = "CategoryProduct";

        public const string _StyleTraitValue = "StyleTraitValue";
        public const string _ProductStyleTraitValue = "ProductStyleTraitValue";

        public const string _Name = "Name";
        public const string _StyleTrait = "StyleTrait";

        public const string _ProductDocument = "ProductDocument";

        public const string _ProductImage = "ProductImage";

        public const string _ProductRelatedProduct = "ProductRelatedProduct";

        public const string _ProductSpecification = "ProductSpecification";
        public const string _ProductAttribute = "ProductAttribute";

        public const string _ProductPropertyTranslation = "ProductPropertyTranslation";
        public const string _ProductImageTranslation = "ProductImageTranslation";
        public const string _ProductSpecificationTranslation = "ProductSpecificationTranslation";

        public Guid Id { get; set; }

        /// <summary>
        /// Defaults to an empty string, so any records left without an ERP number share the key "".
        /// </summary>
        public string ErpNumber { get; set; } = string.Empty;

        /// <summary>
        /// DataConverter keys records by this value case-insensitively, so two records whose ERP
        /// numbers differ only in case cannot both be indexed.
        /// </summary>
        public string GetNaturalKey() => ErpNumber;
        /// <summary>
        /// Like the other collections here, this defaults to Array.Empty, a fixed-size array.
        /// Calling Add on the default throws NotSupportedException, so assign a new list before
        /// adding items.
        /// </summary>
        public ICollection<CustomProperty> CustomProperties { get; set; } = Array.Empty<CustomProperty>();

        public ICollection<Guid> ContentsToDelete { get; set; } = Array.Empty<Guid>();


        public ICollection<StyleTraitValue> AddStyleTraitValues { get; set; } = Array.Empty<StyleTraitValue>();

        public ICollection<Guid> StyleTraitValuesToDelete { get; set; } = Array.Empty<Guid>();


        public ICollection<Product> ProductPropertyValue { get; set; } = Array.Empty<Product>();

        /// <summary>
        /// Unlike the other collections, this one is nullable and may be set to null, so readers
        /// should check for null before enumerating.
        /// </summary>
        public ICollection<StyleClass>? StyleTraitValueStyleClasses { get; set; } = Array.Empty<StyleClass>();
        public ICollection<Specification> InactiveSpecifications { get; set; } = Array.Empty<Specification>();

        public ICollection<Product> ProductsForRelatedProducts { get; set; } = Array.Empty<Product>();


        public ICollection<StyleTrait> StyleTraits { get; set; } = Array.Empty<StyleTrait>();

        public ICollection<StyleClass> StyleClasses { get; set; } = Array.Empty<StyleClass>();

        public ICollection<SystemList> SystemLists { get; set; } = Array.Empty<SystemList>();

        /// <summary>
        /// Null until assigned; nothing in the record forces it to be set.
        /// </summary>
        public Product? Product { get; set; }

        /// <summary>
        /// Defaults to an empty array; the same rule applies as for the other collections: replace
        /// it before adding.
        /// </summary>
        public ICollection<Category> Categories { get; set; } = Array.Empty<Category>();

        public ICollection<ProductPropertyTranslation> ProductPropertyTranslations { get; set; } = Array.Empty<ProductPropertyTranslation>();

        public ICollection<ProductImagePropertyTranslation> ProductImagePropertyTranslations { get; set; } = Array.Empty<ProductImagePropertyTranslation>();

        public ICollection<ProductSpecificationContentTranslation> ProductSpecificationContentTranslations { get; set; } = Array.Empty<ProductSpecificationContentTranslation>();

        public ICollection<ProductSpecificationPropertyTranslation> ProductSpecificationPropertyTranslations { get; set; } = Array.Empty<ProductSpecificationPropertyTranslation>();

        public ICollection<ProductContentTranslation> ProductContentTranslations { get; set; } = Array.Empty<ProductContentTranslation>();
    }

    /// <summary>
    /// Plain mutable class with reference equality, unlike the record above. Every string defaults
    /// to empty, not null.
    /// </summary>
    public class ProductPropertyTranslation
    {
        public string ProductNumber { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds ImageName to the product-and-language pair to tie the name/value pair to one image.
    /// </summary>
    public class ProductImagePropertyTranslation
    {
        public string ProductNumber { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        public string ImageName { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds a single Value per product, language and specification name, with no Name field.
    /// </summary>
    public class ProductSpecificationContentTranslation
    {
        public string ProductNumber { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        public string SpecificationName { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Like ProductSpecificationContentTranslation, but with an extra Name, so one specification
    /// can carry several named values per language.
    /// </summary>
    public class ProductSpecificationPropertyTranslation
    {
        public string ProductNumber { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        public string SpecificationName { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// The narrowest translation shape: just a product number, a language and a Value.
    /// </summary>
    public class ProductContentTranslation
    {
        public string ProductNumber { get; set; } = string.Empty;

        public string Language { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
