// Stand-in for the commerce platform (see README): the catalog entities (products, categories, attributes, styles).
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Jalnotec.Data.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Jalnotec.Data.Entities;

[Table("Product")]
[EntityTypeConfiguration(typeof(ProductConfiguration))]
public class Product : EntityBase
{
    [NaturalKey(0)]
    public string ErpNumber { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string ShortDescription { get; set; } = string.Empty;

    public string UrlSegment { get; set; } = string.Empty;

    public DateTimeOffset? DeactivateOn { get; set; }

    public Guid? BrandId { get; set; }

    public virtual Brand? Brand { get; set; }

    public Guid? ContentManagerId { get; set; }

    public virtual ContentManager ContentManager { get; set; }

    public Guid? ProductLineId { get; set; }

    public virtual ProductLine? ProductLine { get; set; }

    public Guid? StyleClassId { get; set; }

    public virtual StyleClass? StyleClass { get; set; }

    public Guid? StyleParentId { get; set; }

    public virtual Product? StyleParent { get; set; }

    public Guid? VendorId { get; set; }

    public virtual Vendor? Vendor { get; set; }

    public virtual ICollection<AttributeValue> AttributeValues { get; set; } = new List<AttributeValue>();

    public virtual ICollection<Category> Categories { get; set; } = new List<Category>();

    [ForeignKey(nameof(Document.ParentId))]
    public virtual ICollection<Document> Documents { get; set; } = new List<Document>();

    /// <summary>The product's custom fields, which <see cref="EntityBase.SetProperty"/> sets.</summary>
    [ForeignKey(nameof(CustomProperty.ParentId))]
    public virtual ICollection<CustomProperty> CustomProperties { get; set; } = new List<CustomProperty>();

    public virtual ICollection<ProductImage> ProductImages { get; set; } = new List<ProductImage>();

    public virtual ICollection<ProductRelatedProduct> ProductRelatedProducts { get; set; } = new List<ProductRelatedProduct>();

    public virtual ICollection<Specification> Specifications { get; set; } = new List<Specification>();

    public virtual ICollection<StyleTraitValue> StyleTraitValues { get; set; } = new List<StyleTraitValue>();
}

/// <summary>
/// The product's many-to-many links, which conventions alone cannot build: categories and attribute
/// values go through the CategoryProduct and ProductAttributeValue entities, style trait values
/// through a plain join table.
/// </summary>
internal sealed class ProductConfiguration : IEntityTypeConfiguration<Product>
{
    public void Configure(EntityTypeBuilder<Product> builder)
    {
        builder.HasMany(o => o.Categories).WithMany(o => o.Products).UsingEntity<CategoryProduct>(
            o => o.HasOne<Category>().WithMany().HasForeignKey(j => j.CategoryId),
            o => o.HasOne<Product>().WithMany().HasForeignKey(j => j.ProductId));
        builder.HasMany(o => o.AttributeValues).WithMany().UsingEntity<ProductAttributeValue>(
            o => o.HasOne<AttributeValue>().WithMany().HasForeignKey(j => j.AttributeValueId),
            o => o.HasOne<Product>().WithMany().HasForeignKey(j => j.ProductId));
        builder.HasMany(o => o.StyleTraitValues).WithMany().UsingEntity("StyleTraitValueProduct");
    }
}

[Table("CategoryProduct")]
public class CategoryProduct : EntityBase
{
    public Guid CategoryId { get; set; }

    public Guid ProductId { get; set; }
}

[Table("ProductAttributeValue")]
public class ProductAttributeValue : EntityBase
{
    public Guid AttributeValueId { get; set; }

    public Guid ProductId { get; set; }
}

[Table("Category")]
public class Category : EntityBase
{
    [NaturalKey(0)]
    public Guid WebsiteId { get; set; }

    [NaturalKey(1)]
    public Guid? ParentId { get; set; }

    [NaturalKey(2)]
    public string Name { get; set; } = string.Empty;

    public virtual Category? Parent { get; set; }

    public Guid? PimCategoryId { get; set; }

    public Guid? ContentManagerId { get; set; }

    public virtual ContentManager ContentManager { get; set; }

    public DateTimeOffset ActivateOn { get; set; }

    public DateTimeOffset? DeactivateOn { get; set; }

    public bool ExcludeFromRecommendations { get; set; }

    public int SortOrder { get; set; }

    public string ShortDescription { get; set; } = string.Empty;

    public string UrlSegment { get; set; } = string.Empty;

    public string SmallImagePath { get; set; } = string.Empty;

    public string LargeImagePath { get; set; } = string.Empty;

    public string ImageAltText { get; set; } = string.Empty;

    public string MetaDescription { get; set; } = string.Empty;

    public string MetaKeywords { get; set; } = string.Empty;

    public string PageTitle { get; set; } = string.Empty;

    public string OpenGraphImage { get; set; } = string.Empty;

    public string OpenGraphTitle { get; set; } = string.Empty;

    public string OpenGraphUrl { get; set; } = string.Empty;

    public virtual ICollection<CategoryAttributeType> CategoryAttributeTypes { get; set; } = new List<CategoryAttributeType>();

    public virtual ICollection<Product> Products { get; set; } = new List<Product>();
}

[Table("Brand")]
public class Brand : EntityBase
{
    [NaturalKey(0)]
    public string Name { get; set; } = string.Empty;

    public string UrlSegment { get; set; } = string.Empty;

    public Guid? ContentManagerId { get; set; }
}

[Table("ProductLine")]
public class ProductLine : EntityBase
{
    [NaturalKey(0)]
    public Guid BrandId { get; set; }

    [NaturalKey(1)]
    public string Name { get; set; } = string.Empty;

    public string UrlSegment { get; set; } = string.Empty;
}

[Table("Vendor")]
public class Vendor : EntityBase
{
    [NaturalKey(0)]
    public string VendorNumber { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}

[Table("AttributeType")]
public class AttributeType : EntityBase
{
    [NaturalKey(0)]
    public string Name { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public bool IncludeOnProduct { get; set; }

    public bool IsActive { get; set; }

    public bool IsComparable { get; set; }

    public bool IsFilter { get; set; }

    public bool IsSearchable { get; set; }

    public virtual ICollection<AttributeValue> AttributeValues { get; set; } = new List<AttributeValue>();
}

[Table("AttributeValue")]
public class AttributeValue : EntityBase
{
    [NaturalKey(0)]
    public Guid AttributeTypeId { get; set; }

    [NaturalKey(1)]
    [StringLength(255)]
    public string Value { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public int SortOrder { get; set; }

    public virtual AttributeType AttributeType { get; set; }
}

[Table("CategoryAttributeType")]
public class CategoryAttributeType : EntityBase
{
    [NaturalKey(0)]
    public Guid CategoryId { get; set; }

    [NaturalKey(1)]
    public Guid AttributeTypeId { get; set; }

    public bool IsActive { get; set; }

    public int SortOrder { get; set; }

    public virtual AttributeType AttributeType { get; set; }
}

[Table("ProductImage")]
public class ProductImage : EntityBase
{
    [NaturalKey(0)]
    public Guid ProductId { get; set; }

    [NaturalKey(1)]
    public int SortOrder { get; set; }

    public string Name { get; set; } = string.Empty;

    public string AltText { get; set; } = string.Empty;

    public string ImageType { get; set; } = string.Empty;

    public string SmallImagePath { get; set; } = string.Empty;

    public string MediumImagePath { get; set; } = string.Empty;

    public string LargeImagePath { get; set; } = string.Empty;
}

[Table("ProductRelatedProduct")]
public class ProductRelatedProduct : EntityBase
{
    [NaturalKey(0)]
    public Guid ProductId { get; set; }

    [NaturalKey(1)]
    public Guid RelatedProductId { get; set; }

    [NaturalKey(2)]
    public Guid SystemListValueId { get; set; }
}

[Table("Specification")]
public class Specification : EntityBase
{
    [NaturalKey(0)]
    public Guid? ProductId { get; set; }

    [NaturalKey(1)]
    public Guid? CategoryId { get; set; }

    [NaturalKey(2)]
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public int SortOrder { get; set; }

    public Guid? ContentManagerId { get; set; }

    public virtual ContentManager? ContentManager { get; set; }
}

[Table("Document")]
public class Document : EntityBase
{
    [NaturalKey(0)]
    public Guid ParentId { get; set; }

    [NaturalKey(1)]
    public string Name { get; set; } = string.Empty;

    public string ParentTable { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DocumentType { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public Guid? LanguageId { get; set; }
}

[Table("CustomProperty")]
public class CustomProperty : EntityBase
{
    public Guid ParentId { get; set; }

    public string ParentTable { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Value { get; set; }
}

[Table("StyleClass")]
public class StyleClass : EntityBase
{
    [NaturalKey(0)]
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public virtual ICollection<StyleTrait> StyleTraits { get; set; } = new List<StyleTrait>();
}

[Table("StyleTrait")]
public class StyleTrait : EntityBase
{
    [NaturalKey(0)]
    public Guid StyleClassId { get; set; }

    [NaturalKey(1)]
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string DisplayType { get; set; } = string.Empty;

    public bool DisplayTextWithSwatch { get; set; }

    public int NumberOfSwatchesVisible { get; set; }

    public int SortOrder { get; set; }

    public string UnselectedValue { get; set; } = string.Empty;

    public virtual ICollection<StyleTraitValue> StyleTraitValues { get; set; } = new List<StyleTraitValue>();
}

[Table("StyleTraitValue")]
public class StyleTraitValue : EntityBase
{
    [NaturalKey(0)]
    public Guid StyleTraitId { get; set; }

    [NaturalKey(1)]
    public string Value { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsDefault { get; set; }

    public int SortOrder { get; set; }

    public string SwatchColorValue { get; set; } = string.Empty;

    public string? SwatchImageValue { get; set; }

    public string SwatchType { get; set; } = string.Empty;
}
