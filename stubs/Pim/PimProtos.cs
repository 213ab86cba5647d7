// Replacement of the remote PIM service for the connector's runs and tests; serves the endpoints the
// connector calls from a JSON catalogue on 127.0.0.1. This file builds the GetRecordsForSync replies
// with the connector's own protobuf contracts and its ByteArrayExtensions serialization.
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;
using Newtonsoft.Json.Linq;

namespace StandIns.Pim;

internal static class PimProtos
{
    /// <summary>
    /// One page of a sync contract as protobuf bytes. The URL carries page size and a 0-based page
    /// index (GetRecordsForSyncRequest.PageSize/Page); Total is the count of every matching record.
    /// </summary>
    public static byte[]? RecordsForSync(PimCatalogue c, string segment, int pageSize, int page, ProductFilter? filter)
    {
        int skip = Math.Max(0, page) * Math.Max(0, pageSize);
        switch (segment.ToLowerInvariant())
        {
            case "property":
                return Page<PropertyProto, PropertySyncContextProto>(c.Properties.Select(Property), pageSize, skip, (_, _) => { });
            case "variant-type":
                return Page<VariantTypeProto, VariantTypeSyncContextProto>(c.VariantTypes.Select(VariantType), pageSize, skip, (items, ctx) =>
                {
                    foreach (var id in items.SelectMany(v => v.VariantTypeProperties).SelectMany(p => p.VariantTypePropertyValues).Select(v => v.AssetId))
                        AddAsset(c, ctx.Assets, id);
                });
            case "category":
                return Page<CategoryProto, CategorySyncContextProto>(c.Categories.Select(o => Category(c, o)), pageSize, skip, (items, ctx) =>
                {
                    foreach (var item in items)
                    {
                        if (c.Taxonomy(item.TaxonomyId) is { } t && !ctx.Taxonomies.ContainsKey(t.Id))
                            ctx.Taxonomies[t.Id] = new CategoryTaxonomyProto
                            {
                                Id = t.Id, Name = t.Name,
                                Websites = c.WebsitesOf(t.Id).Select(w => new WebsiteProto { Id = w.Id, ExternalId = w.IscWebsiteId, Name = w.Name }).ToList(),
                            };
                        foreach (var id in new[] { item.ImageSmallId, item.ImageLargeId, item.OpenGraphImageId }) AddAsset(c, ctx.Assets, id);
                    }
                });
            case "product":
                var products = PimDataSets.ProductsFor(c, filter?.Status ?? "APPROVED", null);
                return Page<ProductProto, ProductSyncContextProto>(products.Select(o => Product(c, o)), pageSize, skip, (items, ctx) =>
                {
                    foreach (var id in items.SelectMany(p => p.AssetIds).Select(a => a.AssetId)) AddAsset(c, ctx.Assets, id);
                });
            default:
                return null;
        }
    }

    public sealed record ProductFilter(string? Status);

    private static byte[] Page<TItem, TContext>(IEnumerable<TItem> all, int take, int skip, Action<List<TItem>, TContext> fillContext)
        where TItem : IConvertToByteArray, new() where TContext : IConvertToByteArray, new()
    {
        var list = all.ToList();
        var items = list.Skip(skip).Take(take).ToList();
        var set = new ResultSetWithContextProto<TItem, TContext> { Items = items, Total = list.Count };
        fillContext(items, set.Context);
        var bytes = set.ConvertToByteArray();
        // An empty set would serialize to no bytes, which the client rejects ("Byte array was empty!"):
        // Total = 0 is then written explicitly (field 2, varint 0).
        return bytes.Length > 0 ? bytes : [0x10, 0x00];
    }

    private static void AddAsset(PimCatalogue c, IDictionary<Guid, AssetProto> assets, Guid? id)
    {
        if (c.Asset(id) is not { } a || assets.ContainsKey(a.Id)) return;
        assets[a.Id] = new AssetProto
        {
            Id = a.Id, Name = a.Name, DisplayName = a.DisplayName, AssetType = a.AssetType, AltText = a.AltText, IsExternal = a.IsExternal,
            UrlSmall = a.UrlSmall, UrlMedium = a.UrlMedium, UrlLarge = a.UrlLarge, UrlOther = a.UrlOther,
            Translations = a.Translations.ToDictionary(t => t.Key, t => new AssetTranslationProto { AltText = t.Value }),
        };
    }

    private static PropertyProto Property(PimProperty p) => new()
    {
        Id = p.Id, Name = p.Name, DisplayName = p.DisplayName, IsExternallyManaged = p.IsExternallyManaged,
        PropertyValues = p.Values.Select(v => new PropertyValueProto
        {
            Id = v.Id, Value = v.Value, DisplaySequence = v.DisplaySequence,
            Translations = v.Translations.ToDictionary(t => t.Key, t => new PropertyValueTranslationProto { Value = t.Value }),
        }).ToList(),
        Mappings = p.Mappings.Select(m => new PropertyMappingProto
        {
            MappedToIscField = m.MappedToIscField, AttributeIsFilter = m.AttributeIsFilter, AttributeIsComparable = m.AttributeIsComparable,
            AttributeIncludeOnProduct = m.AttributeIncludeOnProduct, AttributeIsSearchable = m.AttributeIsSearchable,
            SpecificationSortOrder = m.SpecificationSortOrder, SpecificationDescription = m.SpecificationDescription,
        }).ToList(),
        Translations = p.Translations.ToDictionary(t => t.Key, t => new PropertyTranslationProto { DisplayName = t.Value }),
    };

    private static VariantTypeProto VariantType(PimVariantType v) => new()
    {
        Id = v.Id, Name = v.Name, Description = v.Description,
        VariantTypeProperties = v.Properties.Select(p => new VariantTypePropertyProto
        {
            Id = p.Id, PropertyId = p.PropertyId, SortOrder = p.SortOrder, DisplayStyle = p.DisplayStyle, UnselectedValue = p.UnselectedValue,
            NumberofSwatchesVisible = p.NumberofSwatchesVisible, ShowSwatchDescription = p.ShowSwatchDescription,
            VariantTypePropertyValues = p.Values.Select(o => new VariantTypePropertyValueProto
            {
                Id = o.Id, PropertyValueId = o.PropertyValueId, AssetId = o.AssetId, Name = o.Name, SwatchType = o.SwatchType,
                SwatchHexCode = o.SwatchHexCode, SwatchDescription = o.SwatchDescription, SortOrder = o.SortOrder,
            }).ToList(),
        }).ToList(),
    };

    private static CategoryProto Category(PimCatalogue c, PimCategory o) => new()
    {
        Id = o.Id, TaxonomyId = o.TaxonomyId, Name = o.Name, ParentId = o.ParentId, UrlSegment = o.UrlSegment, Description = o.Description,
        DisplaySequence = o.DisplaySequence, ExcludedFromDynamicRecommendations = o.ExcludedFromDynamicRecommendations,
        ActivateOn = o.ActivateOn.UtcDateTime, DeactivateOn = o.DeactivateOn?.UtcDateTime,
        PageTitle = o.PageTitle, MetaDescription = o.MetaDescription, MetaKeywords = o.MetaKeywords, OpenGraphTitle = o.OpenGraphTitle,
        OpenGraphUrl = o.OpenGraphUrl, OpenGraphImageId = o.OpenGraphImageId, ImageSmallId = o.SmallImageId, ImageLargeId = o.LargeImageId,
        ChildrenIds = c.Categories.Where(x => x.ParentId == o.Id).Select(x => x.Id).ToList(),
        Properties = o.Properties.Select(p => new CategoryPropertyProto { PropertyId = p.PropertyId, SortOrder = p.SortOrder }).ToList(),
        Translations = o.Translations.ToDictionary(t => t.Key, t =>
        {
            string? F(string name) => t.Value.FirstOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            return new CategoryTranslationProto
            {
                Name = F("name"), UrlSegment = F("urlSegment"), PageTitle = F("pageTitle"), Description = F("description"),
                MetaDescription = F("metaDescription"), MetaKeywords = F("metaKeywords"), OpenGraphTitle = F("openGraphTitle"), OpenGraphUrl = F("openGraphUrl"),
            };
        }),
    };

    private static ProductProto Product(PimCatalogue c, PimProduct p) => new()
    {
        Id = p.Id, ProductNumber = p.ProductNumber, ProductTitle = p.ProductTitle, UrlSegment = p.UrlSegment,
        PropertyBag = p.Values.ToDictionary(v => v.Key, v => BagValue(c.PropertyNamed(v.Key), v.Value), StringComparer.OrdinalIgnoreCase),
        ParentProductId = c.Product(p.Parent)?.Id, CategoryTreeId = p.CategoryIds.Cast<Guid?>().FirstOrDefault(), VariantTypeId = p.VariantTypeId,
        DeactivateOn = p.DeactivateOn?.UtcDateTime,
        ChildrenIds = c.Products.Where(o => p.ProductNumber.Equals(o.Parent, StringComparison.OrdinalIgnoreCase)).Select(o => o.Id).ToList(),
        CategoryIds = p.CategoryIds.ToList(),
        AssetIds = p.Assets.Select(a => new ProductAssetProto { AssetId = a.AssetId, SortOrder = a.SortOrder }).ToList(),
        // The contract types the related "number" as a Guid: both members carry the related product's id.
        RelatedProducts = p.RelatedProducts.Select(r => c.Product(r.ProductNumber)).Zip(p.RelatedProducts).Where(o => o.First is not null)
            .Select(o => new ProductRelatedProductProto { ProductId = o.First!.Id, ProductRelationShipName = o.Second.Relationship, ProductRelatedProductNumber = o.First.Id }).ToList(),
    };

    private static ProductPropertyValue BagValue(PimProperty? property, JToken value) => value switch
    {
        JArray a => new PropertyValueStringList { Value = a.Select(o => o.ToString()).ToList() },
        JValue { Type: JTokenType.Boolean } b => new PropertyValueBool { Value = (bool)b },
        _ when property?.DataType.Equals("DateTime", StringComparison.OrdinalIgnoreCase) == true
               && DateTimeOffset.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var d) => new PropertyValueDate { Value = d.UtcDateTime },
        _ => new PropertyValueString { Value = value.Type == JTokenType.Null ? null : value.ToString() },
    };
}
