// Replacement of the remote PIM service for the connector's runs and tests; serves the endpoints the
// connector calls from a JSON catalogue on 127.0.0.1. This file is that catalogue: the data file's
// shape, loaded once, then read and changed by the requests the stand-in serves.
using Jalnotec.Pim.Features.VariantTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace StandIns.Pim;

/// <summary>
/// The live PIM state. The data file is this class as camelCase JSON (every member optional, ids are
/// GUIDs, enums by name; example/data/pim.json is a sample):
/// <code>
/// settings [{name, storageValue}]   featureFlags {name: bool}   oDataPageSize (50, server page size of /odata reads)
/// languages [{languageCode, isActive, pimEnabled}]   websites [{id, name, iscWebsiteId}]
/// assets [{id, name, displayName, assetType image|360|document, altText, isExternal, url{Small,Medium,Large,Other}, translations {lang: altText}}]
/// properties [{id, name, displayName, dataType, isExternallyManaged, isTranslatable, translations {lang: displayName},
///              mappings [{mappedToIscField _Attribute|_Specification|commerce field, attribute…, specification…}],
///              values [{id, value, displaySequence, translations {lang: value}}]}]
/// variantTypes [{id, name, description, properties [{id, propertyId, sortOrder, displayStyle, …, values [{id, propertyValueId, assetId, swatchType, …}]}]}]
/// taxonomies [{id, name, websiteIds}]   (a category's websites are its taxonomy's)
/// categories [{id, taxonomyId, parentId, name, urlSegment, …, smallImageId, largeImageId, openGraphImageId,
///              properties [{propertyId, sortOrder}], translations {lang: {name, urlSegment, description, …}}}]
/// products [{id, productNumber, productTitle, urlSegment, status APPROVED|DRAFT…, published, publishedOn, environments (empty: all),
///            parent (product number), variantTypeId, categoryIds, values {propertyName: "text"|true|["a","b"]},
///            assets [{assetId, sortOrder}], relatedProducts [{productNumber, relationship}], translations {lang: {propertyName: text}}}]
/// propertyAudits, categoryTreeAudits, categoryTreePropertyAudits [{createdOn, createdOnSequence, approved, published, environments,
///            isDeleted, and propertyId, oldName, oldDisplayName, valueChanges | categoryId, taxonomyId | categoryId, propertyId, sortOrder}]
/// </code>
/// The other columns the connector reads are computed from these. What the connector writes lands in
/// published/publishedOn, product values, new products, syncPushes, establishedProducts and
/// dynamicCategorySessions. Lock on this object to read it while the service runs.
/// </summary>
public sealed class PimCatalogue
{
    internal static readonly JsonSerializerSettings JsonSettings = new()
    {
        DateParseHandling = DateParseHandling.None,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Converters = { new StringEnumConverter() },
    };

    public List<PimSetting> Settings { get; set; } = [];
    public Dictionary<string, bool> FeatureFlags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int ODataPageSize { get; set; } = 50;
    public List<PimLanguage> Languages { get; set; } = [];
    public List<PimWebsite> Websites { get; set; } = [];
    public List<PimAsset> Assets { get; set; } = [];
    public List<PimProperty> Properties { get; set; } = [];
    public List<PimVariantType> VariantTypes { get; set; } = [];
    public List<PimTaxonomy> Taxonomies { get; set; } = [];
    public List<PimCategory> Categories { get; set; } = [];
    public List<PimProduct> Products { get; set; } = [];
    public List<PimPropertyAudit> PropertyAudits { get; set; } = [];
    public List<PimCategoryTreeAudit> CategoryTreeAudits { get; set; } = [];
    public List<PimCategoryTreePropertyAudit> CategoryTreePropertyAudits { get; set; } = [];

    /// <summary>The last body of each syncisc push, by the body's list name (productRelationships, languages, websites, iscProductDictionaries).</summary>
    public Dictionary<string, JArray> SyncPushes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every product dictionary an establishproducts call sent, as received.</summary>
    public List<JObject> EstablishedProducts { get; set; } = [];

    /// <summary>Sessions of InitializeGetProductsForPublishingV2 that ran the dynamic category assignment.</summary>
    public List<string> DynamicCategorySessions { get; set; } = [];

    public static PimCatalogue Load(string path) =>
        JsonConvert.DeserializeObject<PimCatalogue>(File.ReadAllText(path), JsonSettings) ?? new PimCatalogue();

    public PimProperty? Property(Guid? id) => Properties.FirstOrDefault(o => o.Id == id);
    public PimProperty? PropertyNamed(string name) => Properties.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    public PimCategory? Category(Guid? id) => Categories.FirstOrDefault(o => o.Id == id);
    public PimTaxonomy? Taxonomy(Guid? id) => Taxonomies.FirstOrDefault(o => o.Id == id);
    public PimAsset? Asset(Guid? id) => Assets.FirstOrDefault(o => o.Id == id);
    public PimProduct? Product(string? number) => Products.FirstOrDefault(o => o.ProductNumber.Equals(number ?? "", StringComparison.OrdinalIgnoreCase));
    public PimLanguage? Language(string code) => Languages.FirstOrDefault(o => o.LanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase));
    public IEnumerable<PimWebsite> WebsitesOf(Guid? taxonomyId) =>
        (Taxonomy(taxonomyId)?.WebsiteIds ?? []).Select(id => Websites.FirstOrDefault(w => w.Id == id)).OfType<PimWebsite>();
}

public sealed class PimSetting { public string Name { get; set; } = ""; public string StorageValue { get; set; } = ""; }
public sealed class PimLanguage { public string LanguageCode { get; set; } = ""; public bool IsActive { get; set; } = true; public bool PimEnabled { get; set; } = true; }
public sealed class PimWebsite { public Guid Id { get; set; } public string Name { get; set; } = ""; public Guid IscWebsiteId { get; set; } }

public sealed class PimAsset
{
    public Guid Id { get; set; }
    public string Name { get; set; } = ""; public string DisplayName { get; set; } = ""; public string AssetType { get; set; } = "image";
    public string AltText { get; set; } = ""; public bool IsExternal { get; set; } public string? Description { get; set; } public string? Language { get; set; }
    public string? UrlSmall { get; set; } public string? UrlMedium { get; set; } public string? UrlLarge { get; set; } public string? UrlOther { get; set; }
    public Dictionary<string, string> Translations { get; set; } = [];
    public bool IsImage => AssetType.Equals("image", StringComparison.OrdinalIgnoreCase) || AssetType.Contains("360");
    /// <summary>The original: the large rendition with "_lg" replaced by "_org"; an external URL is kept as it is.</summary>
    public string? UrlOriginal => IsExternal ? UrlLarge : UrlLarge?.Replace("_lg", "_org");
}

public sealed class PimProperty
{
    public Guid Id { get; set; }
    public string Name { get; set; } = ""; public string DisplayName { get; set; } = ""; public string DataType { get; set; } = "String";
    public bool IsExternallyManaged { get; set; } public bool IsTranslatable { get; set; }
    public Dictionary<string, string> Translations { get; set; } = [];
    public List<PimPropertyMapping> Mappings { get; set; } = [];
    public List<PimPropertyValue> Values { get; set; } = [];
}

public sealed class PimPropertyMapping
{
    public string MappedToIscField { get; set; } = "";
    public bool AttributeIsFilter { get; set; } public bool AttributeIsComparable { get; set; } public bool AttributeIncludeOnProduct { get; set; } public bool AttributeIsSearchable { get; set; }
    public int SpecificationSortOrder { get; set; } public string SpecificationDescription { get; set; } = "";
}
public sealed class PimPropertyValue { public Guid Id { get; set; } public string Value { get; set; } = ""; public int DisplaySequence { get; set; } public Dictionary<string, string> Translations { get; set; } = []; }
public sealed class PimVariantType { public Guid Id { get; set; } public string Name { get; set; } = ""; public string Description { get; set; } = ""; public List<PimVariantTypeProperty> Properties { get; set; } = []; }
public sealed class PimVariantTypeProperty
{
    public Guid Id { get; set; } public Guid PropertyId { get; set; } public int SortOrder { get; set; }
    public VariantTypePropertyDisplayStyle DisplayStyle { get; set; } public string UnselectedValue { get; set; } = "";
    public int NumberofSwatchesVisible { get; set; } public bool ShowSwatchDescription { get; set; }
    public List<PimVariantTypeValue> Values { get; set; } = [];
}

public sealed class PimVariantTypeValue
{
    public Guid Id { get; set; } public Guid PropertyValueId { get; set; } public Guid? AssetId { get; set; } public string Name { get; set; } = "";
    public SwatchType SwatchType { get; set; } public string SwatchHexCode { get; set; } = ""; public string SwatchDescription { get; set; } = ""; public int SortOrder { get; set; }
}
public sealed class PimTaxonomy { public Guid Id { get; set; } public string Name { get; set; } = ""; public List<Guid> WebsiteIds { get; set; } = []; }
public sealed class PimCategory
{
    public Guid Id { get; set; } public Guid TaxonomyId { get; set; } public Guid? ParentId { get; set; }
    public string Name { get; set; } = ""; public string UrlSegment { get; set; } = ""; public string Description { get; set; } = "";
    public int DisplaySequence { get; set; } public bool ExcludedFromDynamicRecommendations { get; set; }
    public DateTimeOffset ActivateOn { get; set; } = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero); public DateTimeOffset? DeactivateOn { get; set; }
    public string PageTitle { get; set; } = ""; public string MetaDescription { get; set; } = ""; public string MetaKeywords { get; set; } = "";
    public string OpenGraphTitle { get; set; } = ""; public string OpenGraphUrl { get; set; } = "";
    public Guid? OpenGraphImageId { get; set; } public Guid? SmallImageId { get; set; } public Guid? LargeImageId { get; set; }
    public List<PimCategoryProperty> Properties { get; set; } = [];
    public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = [];
}
public sealed class PimCategoryProperty { public Guid PropertyId { get; set; } public int SortOrder { get; set; } }

/// <summary>Something the connector publishes: served while unpublished, then marked.</summary>
public abstract class PimPublishable
{
    public bool Published { get; set; } public DateTimeOffset? PublishedOn { get; set; }
    public List<string> Environments { get; set; } = [];
}

public sealed class PimProduct : PimPublishable
{
    public Guid Id { get; set; } public string ProductNumber { get; set; } = ""; public string ProductTitle { get; set; } = ""; public string UrlSegment { get; set; } = "";
    public string Status { get; set; } = "APPROVED"; public DateTimeOffset? DeactivateOn { get; set; } public string? Parent { get; set; } public Guid? VariantTypeId { get; set; }
    public List<Guid> CategoryIds { get; set; } = [];
    public Dictionary<string, JToken> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<PimProductAsset> Assets { get; set; } = [];
    public List<PimRelatedProduct> RelatedProducts { get; set; } = [];
    public Dictionary<string, Dictionary<string, string>> Translations { get; set; } = [];
}
public sealed class PimProductAsset { public Guid AssetId { get; set; } public int SortOrder { get; set; } }

public sealed class PimRelatedProduct { public string ProductNumber { get; set; } = ""; public string Relationship { get; set; } = ""; }

/// <summary>An audit entry is identified by (createdOn, createdOnSequence); it is served while approved and unpublished.</summary>
public abstract class PimAudit : PimPublishable
{
    public string CreatedOn { get; set; } = ""; public int CreatedOnSequence { get; set; }
    public bool Approved { get; set; } = true; public bool IsDeleted { get; set; }
}

public sealed class PimPropertyAudit : PimAudit
{
    public Guid PropertyId { get; set; } public string? OldName { get; set; } public string? OldDisplayName { get; set; }
    public List<PimValueChange> ValueChanges { get; set; } = [];
}
public sealed class PimValueChange { public string? OldValue { get; set; } public string? NewValue { get; set; } public int SortOrder { get; set; } }

public sealed class PimCategoryTreeAudit : PimAudit { public Guid CategoryId { get; set; } public Guid? TaxonomyId { get; set; } }

public sealed class PimCategoryTreePropertyAudit : PimAudit { public Guid CategoryId { get; set; } public Guid PropertyId { get; set; } public int SortOrder { get; set; } }
