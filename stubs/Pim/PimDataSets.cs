// Replacement of the remote PIM service for the connector's runs and tests; serves the endpoints the
// connector calls from a JSON catalogue on 127.0.0.1. This file selects what is approved for
// publishing and writes it as the Newtonsoft DataSet JSON ({"Table":[{"Column":"value"}]}) the
// connector parses: the audit or Product table first, every cell a string or null.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns.Pim;

internal static class PimDataSets
{
    private static bool InEnvironment(List<string> environments, string? environment) =>
        environment is null || environments.Count == 0 || environments.Contains(environment, StringComparer.OrdinalIgnoreCase);

    /// <summary>Audits approved for the environment and not yet published, oldest first.</summary>
    public static IEnumerable<T> Approved<T>(IEnumerable<T> audits, string? environment) where T : PimAudit =>
        audits.Where(a => a.Approved && !a.Published && InEnvironment(a.Environments, environment))
              .OrderBy(a => DateTimeOffset.TryParse(a.CreatedOn, CultureInfo.InvariantCulture, out var d) ? d : DateTimeOffset.MinValue)
              .ThenBy(a => a.CreatedOnSequence);

    /// <summary>
    /// Products in the status for the environment that are not yet published: what is published
    /// leaves the list, so a client that publishes each page can read the next one at offset 0.
    /// </summary>
    public static IEnumerable<PimProduct> ProductsFor(PimCatalogue c, string status, string? environment) =>
        c.Products.Where(p => p.Status.Equals(status, StringComparison.OrdinalIgnoreCase) && InEnvironment(p.Environments, environment) && !p.Published);

    /// <summary>
    /// Dates are written with the round-trip "o" pattern, always with seven fraction digits, while
    /// Newtonsoft's own ISO date writing drops trailing zero fractions.
    /// </summary>
    private static string? Cell(object? value) => value switch
    {
        null => null,
        bool b => b ? "true" : "false",
        DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
        JValue j => j.Type == JTokenType.Boolean ? Cell((bool)j) : j.Type == JTokenType.Null ? null : j.ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    private static JObject Row(params (string Column, object? Value)[] cells) => new(cells.Select(c => new JProperty(c.Column, Cell(c.Value))));

    private static string Write(params (string Table, IEnumerable<JObject> Rows)[] tables) =>
        new JObject(tables.Select(t => new JProperty(t.Table, new JArray(t.Rows)))).ToString(Formatting.None);

    private static (string Ids, string Names) Websites(PimCatalogue c, Guid? taxonomyId)
    {
        var websites = c.WebsitesOf(taxonomyId).ToList();
        return (string.Join(",", websites.Select(w => w.IscWebsiteId)), string.Join("~", websites.Select(w => w.Name)));
    }

    private static (string Column, object? Value)[] AuditKey(PimAudit a) => [("CreatedOn", a.CreatedOn), ("CreatedOnSequence", a.CreatedOnSequence), ("IsDeleted", a.IsDeleted)];

    public static string PropertyAudits(PimCatalogue c, IEnumerable<PimPropertyAudit> audits)
    {
        var list = audits.ToList();
        var properties = list.Select(a => c.Property(a.PropertyId)).OfType<PimProperty>().DistinctBy(p => p.Id).ToList();
        return Write(
            ("PropertyAudit", list.Select(a =>
            {
                var p = c.Property(a.PropertyId);
                var m = p?.Mappings.FirstOrDefault();
                return Row([.. AuditKey(a),
                    ("PropertyId", a.PropertyId), ("OldName", a.OldName ?? p?.Name), ("OldDisplayName", a.OldDisplayName ?? p?.DisplayName),
                    ("NewName", p?.Name ?? a.OldName), ("NewDisplayName", p?.DisplayName ?? a.OldDisplayName),
                    ("IsExternallyManaged", p?.IsExternallyManaged ?? false), ("MappedToField", m?.MappedToIscField ?? ""),
                    ("IsFilter", m?.AttributeIsFilter ?? false), ("IsComparable", m?.AttributeIsComparable ?? false),
                    ("IsSearchable", m?.AttributeIsSearchable ?? false), ("IncludeOnProduct", m?.AttributeIncludeOnProduct ?? false),
                    ("StringValueBagChanges", a.ValueChanges.Count == 0 ? null : JsonConvert.SerializeObject(a.ValueChanges))]);
            })),
            ("PropertyTranslation", properties.SelectMany(p =>
                p.Translations.Select(t => Row(("PropertyName", p.Name), ("Language", t.Key), ("Key", "displayname"), ("Value", t.Value)))
                 .Concat(p.Values.SelectMany(v => v.Translations.Select(t => Row(("PropertyName", p.Name), ("Language", t.Key), ("Key", v.Value), ("Value", t.Value))))))));
    }

    public static string CategoryTreeAudits(PimCatalogue c, IEnumerable<PimCategoryTreeAudit> audits)
    {
        var list = audits.ToList();
        var categories = list.Where(a => !a.IsDeleted).Select(a => c.Category(a.CategoryId)).OfType<PimCategory>().DistinctBy(o => o.Id).ToList();
        return Write(
            ("CategoryTreeAudit", list.Select(a =>
            {
                var o = c.Category(a.CategoryId);
                var (ids, names) = Websites(c, a.TaxonomyId ?? o?.TaxonomyId);
                var (small, large, og) = (c.Asset(o?.SmallImageId), c.Asset(o?.LargeImageId), c.Asset(o?.OpenGraphImageId));
                return Row([.. AuditKey(a),
                    ("CategoryTreeId", a.CategoryId), ("Websites", ids), ("WebsiteNames", names), ("NewName", o?.Name), ("NewParentId", o?.ParentId),
                    ("UrlSegment", o?.UrlSegment), ("DisplaySequence", o?.DisplaySequence), ("ImageUrlSmall", small?.UrlMedium),
                    ("ImageUrlLargeOriginal", large?.UrlOriginal), ("ImageUrlLarge", large?.UrlLarge), ("ImageAltText", small?.AltText),
                    ("ExcludedFromDynamicRecommendations", o?.ExcludedFromDynamicRecommendations), ("ActivateOn", o?.ActivateOn),
                    ("DeactivateOn", o?.DeactivateOn), ("MetaDescription", o?.MetaDescription), ("MetaKeywords", o?.MetaKeywords),
                    ("OpenGraphTitle", o?.OpenGraphTitle), ("OpenGraphUrl", o?.OpenGraphUrl), ("OpenGraphImage", og?.UrlLarge),
                    ("PageTitle", o?.PageTitle), ("Description", o?.Description)]);
            })),
            ("CategoryTranslation", categories.SelectMany(o => o.Translations.Select(t =>
            {
                string? F(string name) => t.Value.FirstOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
                return Row(("CategoryId", o.Id), ("Language", t.Key), ("Name", F("name")), ("UrlSegment", F("urlSegment")), ("PageTitle", F("pageTitle")),
                    ("MetaDescription", F("metaDescription")), ("MetaKeywords", F("metaKeywords")), ("OpenGraphTitle", F("openGraphTitle")),
                    ("OpenGraphUrl", F("openGraphUrl")), ("Description", F("description")));
            }))),
            ("CategoryImageTranslation", categories.SelectMany(o => (c.Asset(o.SmallImageId)?.Translations ?? [])
                .Select(t => Row(("CategoryId", o.Id), ("Language", t.Key), ("AltText", t.Value))))));
    }

    public static string CategoryTreePropertyAudits(PimCatalogue c, IEnumerable<PimCategoryTreePropertyAudit> audits) =>
        Write(("CategoryTreePropertyAudit", audits.Select(a =>
        {
            var o = c.Category(a.CategoryId);
            var p = c.Property(a.PropertyId);
            var (ids, names) = Websites(c, o?.TaxonomyId);
            var sortOrder = o?.Properties.FirstOrDefault(x => x.PropertyId == a.PropertyId)?.SortOrder ?? a.SortOrder;
            return Row([.. AuditKey(a), ("CategoryTreeId", a.CategoryId), ("Websites", ids), ("WebsiteNames", names),
                ("PropertyName", p?.Name), ("PropertyDisplayName", p?.DisplayName), ("SortOrder", sortOrder)]);
        })));

    /// <summary>The colon path from the root category, e.g. "Tools:Saws".</summary>
    private static string CategoryPath(PimCatalogue c, PimCategory o)
    {
        var names = new List<string>();
        for (var x = o; x is not null && names.Count < 100; x = c.Category(x.ParentId)) names.Insert(0, x.Name);
        return string.Join(":", names);
    }

    private static IEnumerable<string> Texts(JToken value) => value is JArray a ? a.Select(o => Cell(o) ?? "") : [Cell(value) ?? ""];

    public static string Products(PimCatalogue c, IEnumerable<PimProduct> products)
    {
        var list = products.ToList();
        // (product, property, mapping, value) for every stored value of a known, mapped property.
        var mapped = list.SelectMany(p => p.Values.Select(v => (P: p, Prop: c.PropertyNamed(v.Key), V: v.Value)))
            .Where(x => x.Prop is not null).SelectMany(x => x.Prop!.Mappings.Select(m => (x.P, Prop: x.Prop!, M: m, x.V))).ToList();
        bool Is(PimPropertyMapping m, string field) => m.MappedToIscField.Equals(field, StringComparison.OrdinalIgnoreCase);
        var categories = list.SelectMany(p => p.CategoryIds).Select(id => c.Category(id)).OfType<PimCategory>()
            .SelectMany(o => Enumerable.Repeat(o, 1).Concat(Ancestors(c, o))).DistinctBy(o => o.Id).ToList();
        var assets = list.SelectMany(p => p.Assets.Select(a => (P: p, a.SortOrder, A: c.Asset(a.AssetId)))).Where(x => x.A is not null).ToList();
        var variantProperties = list.Where(p => p.VariantTypeId is not null)
            .SelectMany(p => (c.VariantTypes.FirstOrDefault(v => v.Id == p.VariantTypeId)?.Properties ?? []).Select(vp => (P: p, VP: vp, Prop: c.Property(vp.PropertyId))))
            .Where(x => x.Prop is not null).ToList();
        var translations = list.SelectMany(p => p.Translations.SelectMany(t => t.Value.Select(kv => (P: p, Lang: t.Key, Name: kv.Key, Text: kv.Value)))).ToList();
        bool IsSpecification(string name) => c.PropertyNamed(name)?.Mappings.Any(m => Is(m, "_Specification")) == true;

        return Write(
            ("Product", list.Select(p => Row(("Id", p.Id), ("ProductNumber", p.ProductNumber), ("ProductTitle", p.ProductTitle), ("UrlSegment", p.UrlSegment),
                ("DeactivateOn", p.DeactivateOn), ("VariantTypeId", p.VariantTypeId), ("Parent", p.Parent ?? "null")))),
            ("ProductProperty", mapped.Where(x => !x.M.MappedToIscField.StartsWith('_'))
                .Select(x => Row(("ProductNumber", x.P.ProductNumber), ("Name", x.M.MappedToIscField), ("Value", string.Join(", ", Texts(x.V))))))
            ,("ProductAttribute", mapped.Where(x => Is(x.M, "_Attribute")).SelectMany(x => Texts(x.V).Select(text => Row(
                ("ProductNumber", x.P.ProductNumber), ("Name", x.Prop.Name), ("DisplayName", x.Prop.DisplayName), ("Value", text),
                ("IsFilter", x.M.AttributeIsFilter), ("IsComparable", x.M.AttributeIsComparable), ("IsSearchable", x.M.AttributeIsSearchable),
                ("IncludeOnProduct", x.M.AttributeIncludeOnProduct))))),
            ("ProductSpecification", mapped.Where(x => Is(x.M, "_Specification")).Select(x => Row(("ProductNumber", x.P.ProductNumber),
                ("Name", x.Prop.Name), ("Value", string.Join(", ", Texts(x.V))), ("SortOrder", x.M.SpecificationSortOrder), ("Description", x.M.SpecificationDescription)))),
            ("ProductRelatedProduct", list.SelectMany(p => p.RelatedProducts.Select(r =>
                Row(("ProductNumber", p.ProductNumber), ("RelatedProductNumber", r.ProductNumber), ("Name", r.Relationship))))),
            ("ProductImage", assets.Where(x => x.A!.IsImage).Select(x => Row(("ProductNumber", x.P.ProductNumber), ("AssetType", x.A!.AssetType),
                ("UrlOriginal", x.A.UrlOriginal), ("UrlSmall", x.A.UrlSmall), ("UrlMedium", x.A.UrlMedium), ("UrlLarge", x.A.UrlLarge),
                ("SortOrder", x.SortOrder), ("Name", x.A.Name), ("AltText", x.A.AltText)))),
            ("ProductDocument", assets.Where(x => !x.A!.IsImage).Select(x => Row(("ProductNumber", x.P.ProductNumber), ("DisplayName", x.A!.DisplayName),
                ("Name", x.A.Name), ("Description", x.A.Description), ("ExternalFileUrl", x.A.UrlOther ?? x.A.UrlLarge), ("Language", x.A.Language), ("Type", x.A.AssetType)))),
            ("CategoryProduct", list.SelectMany(p => p.CategoryIds.Select(id => Row(("ProductNumber", p.ProductNumber), ("CategoryTreeId", id))))),
            ("Category", categories.Select(o =>
            {
                var (ids, names) = Websites(c, o.TaxonomyId);
                var (small, large) = (c.Asset(o.SmallImageId), c.Asset(o.LargeImageId));
                return Row(("CategoryName", CategoryPath(c, o)), ("Websites", ids), ("WebsiteNames", names), ("CategoryTreeId", o.Id),
                    ("DisplaySequence", o.DisplaySequence), ("UrlSegment", o.UrlSegment), ("ImageUrlSmall", small?.UrlMedium),
                    ("ImageUrlLarge", large?.UrlOriginal), ("ImageAltText", small?.AltText), ("ActivateOn", o.ActivateOn), ("DeactivateOn", o.DeactivateOn));
            })),
            ("CategoryAttribute", categories.SelectMany(o => o.Properties.Select(x => c.Property(x.PropertyId)).OfType<PimProperty>()
                .Select(p => Row(("CategoryName", CategoryPath(c, o)), ("Name", p.Name), ("DisplayName", p.DisplayName))))),
            ("StyleTrait", variantProperties.Select(x => Row(("ProductNumber", x.P.ProductNumber), ("DisplayName", x.Prop!.DisplayName),
                ("Name", x.Prop.Name), ("SortOrder", x.VP.SortOrder)))),
            ("StyleTraitValue", variantProperties.SelectMany(x => x.VP.Values.Select(v => Row(("ProductNumber", x.P.ProductNumber),
                ("DisplayName", x.Prop!.DisplayName), ("Name", x.Prop.Name), ("Value", v.Name), ("SortOrder", v.SortOrder),
                ("IsDefault", x.VP.UnselectedValue.Length == 0 && v == x.VP.Values.FirstOrDefault()))))),
            ("ProductStyleTraitValue", variantProperties.Where(x => x.P.Values.ContainsKey(x.Prop!.Name)).SelectMany(x => Texts(x.P.Values[x.Prop!.Name])
                .Select(text => Row(("ProductNumber", x.P.ProductNumber), ("DisplayName", x.Prop!.DisplayName), ("Name", x.Prop.Name), ("Value", text))))),
            ("ProductSpecificationTranslation", translations.Where(t => IsSpecification(t.Name)).Select(t =>
            {
                var p = c.PropertyNamed(t.Name)!;
                return Row(("ProductNumber", t.P.ProductNumber), ("Language", t.Lang), ("Name", p.Name),
                    ("TranslatedName", p.Translations.GetValueOrDefault(t.Lang) ?? p.DisplayName), ("TranslatedContent", t.Text), ("Value", t.Text));
            })),
            ("ProductPropertyTranslation", translations.Where(t => !IsSpecification(t.Name))
                .Select(t => Row(("ProductNumber", t.P.ProductNumber), ("Language", t.Lang), ("Name", t.Name), ("Value", t.Text)))),
            ("ProductImageTranslation", assets.Where(x => x.A!.IsImage).SelectMany(x => x.A!.Translations.Select(t =>
                Row(("ProductNumber", x.P.ProductNumber), ("Language", t.Key), ("Name", x.A.Name), ("AltText", t.Value), ("Value", t.Value))))));
    }

    private static IEnumerable<PimCategory> Ancestors(PimCatalogue c, PimCategory o)
    {
        var depth = 0;
        for (var x = c.Category(o.ParentId); x is not null && x.Id != o.Id && depth++ < 100; x = c.Category(x.ParentId)) yield return x;
    }
}
