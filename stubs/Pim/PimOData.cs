// Replacement of the remote PIM service for the connector's runs and tests; serves the endpoints the
// connector calls from a JSON catalogue on 127.0.0.1. This file serves the OData collection reads:
// the entity sets built from the catalogue, $filter (eq ne gt ge lt le, in, and or not, any/all,
// paths), $select, nested $expand, $skip/$top and server paging with @odata.nextLink, also on
// expanded child collections ({set}({id})/{navigation}).
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIns.Pim;

internal static class PimOData
{
    private static readonly StringComparison Ci = StringComparison.OrdinalIgnoreCase;

    /// <summary>The entity set with this name, each entity with its navigation members as nested objects or arrays.</summary>
    public static IEnumerable<JObject>? EntitySet(PimCatalogue c, string name)
    {
        JToken Asset(Guid? id) => c.Asset(id) is { } a
            ? JObject.FromObject(new { a.Id, a.Name, a.DisplayName, a.AssetType, a.AltText, a.IsExternal, a.UrlSmall, a.UrlMedium, a.UrlLarge }, Serializer)
            : JValue.CreateNull();
        JToken Language(string code) => c.Language(code) is { } l ? JObject.FromObject(l, Serializer) : JValue.CreateNull();
        JObject Translation(string table, Guid parentId, string field, string lang, string text) => new(
            new JProperty("id", $"{table}:{parentId}:{field}:{lang}"), new JProperty("parentTable", table), new JProperty("parentId", parentId),
            new JProperty("name", field), new JProperty("translatedValue", text), new JProperty("language", Language(lang)));
        JObject PropertyEntity(PimProperty p) => JObject.FromObject(new
        {
            p.Id, p.Name, p.DisplayName, p.DataType, p.IsExternallyManaged, p.IsTranslatable,
            PropertyMappings = p.Mappings, PropertyValues = p.Values.Select(v => new { v.Id, v.Value, v.DisplaySequence }),
        }, Serializer);

        return name.ToLowerInvariant() switch
        {
            "categorytrees" => c.Categories.Select(o =>
            {
                var e = JObject.FromObject(new
                {
                    o.Id, o.ParentId, o.Name, o.Description, o.UrlSegment, o.DisplaySequence, o.ExcludedFromDynamicRecommendations, o.ActivateOn,
                    o.DeactivateOn, o.MetaDescription, o.MetaKeywords, o.OpenGraphTitle, o.OpenGraphUrl, o.PageTitle,
                }, Serializer);
                e["categoryTaxonomy"] = c.Taxonomy(o.TaxonomyId) is { } t ? JObject.FromObject(new { t.Id, t.Name }, Serializer) : JValue.CreateNull();
                e["smallImageAsset"] = Asset(o.SmallImageId);
                e["largeImageAsset"] = Asset(o.LargeImageId);
                e["openGraphImage"] = Asset(o.OpenGraphImageId);
                return e;
            }),
            "categorytaxonomies" => c.Taxonomies.Select(t => JObject.FromObject(new { t.Id, t.Name, Websites = t.WebsiteIds.Select(w => new { WebsiteId = w }) }, Serializer)),
            "websites" => c.Websites.Select(w => JObject.FromObject(w, Serializer)),
            "categorytreeproperties" => c.Categories.SelectMany(o => o.Properties.Select(x => (o, x, p: c.Property(x.PropertyId)))).Select(r =>
                JObject.FromObject(new { Id = $"{r.o.Id}:{r.x.PropertyId}", CategoryTreeId = r.o.Id, r.x.PropertyId, r.x.SortOrder,
                    Property = r.p is null ? null : new { r.p.Id, r.p.Name, r.p.DisplayName } }, Serializer)),
            "translationproperty" => c.Categories.SelectMany(o => o.Translations.SelectMany(t => t.Value.Select(f => Translation("categorytree", o.Id, f.Key, t.Key, f.Value))))
                .Concat(c.Assets.SelectMany(a => a.Translations.Select(t => Translation("asset", a.Id, "alttext", t.Key, t.Value))))
                .Concat(c.Properties.SelectMany(p => p.Translations.Select(t => Translation("property", p.Id, "displayname", t.Key, t.Value))))
                .Concat(c.Properties.SelectMany(p => p.Values).SelectMany(v => v.Translations.Select(t => Translation("propertyvalue", v.Id, "name", t.Key, t.Value))))
                .Concat(c.Products.SelectMany(p => p.Translations.SelectMany(t => t.Value.Select(f => Translation("product", p.Id, f.Key, t.Key, f.Value))))),
            "properties" => c.Properties.Select(PropertyEntity),
            _ => null,
        };
    }

    private static readonly Newtonsoft.Json.JsonSerializer Serializer = Newtonsoft.Json.JsonSerializer.Create(PimCatalogue.JsonSettings);

    /// <summary>One page of a collection: {"value":[…], "@odata.nextLink":…}. <paramref name="self"/> is the absolute URL without query.</summary>
    public static JObject Page(IEnumerable<JToken> entities, IReadOnlyDictionary<string, string> query, string self, int pageSize)
    {
        // Only $filter, $skip, $top, $select and $expand are read here; $orderby, $count and
        // $search are ignored, so entities stay in catalogue order and no @odata.count is
        // returned, unlike an OData service.
        var filter = query.TryGetValue("$filter", out var f) && f.Length > 0 ? Filter.Parse(f) : null;
        var all = entities.Where(e => filter is null || filter(e)).ToList();
        int skip = query.TryGetValue("$skip", out var s) ? int.Parse(s, CultureInfo.InvariantCulture) : 0;
        int? top = query.TryGetValue("$top", out var t) ? int.Parse(t, CultureInfo.InvariantCulture) : null;
        var take = Math.Min(top ?? int.MaxValue, pageSize);
        var select = query.GetValueOrDefault("$select");
        var expand = query.GetValueOrDefault("$expand");
        var page = new JObject(new JProperty("value", new JArray(all.Skip(skip).Take(take).Select(e => e is JObject o ? Project(o, select, expand, self, pageSize) : e))));
        // A nextLink is given only when $top is absent: with a $top above pageSize the page is cut
        // to pageSize and no link follows, whereas a paging OData service still returns a nextLink
        // until $top is reached.
        if (top is null && skip + take < all.Count)
            page["@odata.nextLink"] = self + "?" + string.Join("&", query.Where(q => q.Key != "$skip").Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value)).Append("$skip=" + (skip + take)));
        return page;
    }

    /// <summary>Keeps the selected structural members (all without $select) and the expanded navigation members.</summary>
    private static JObject Project(JObject entity, string? select, string? expand, string self, int pageSize)
    {
        var selected = select is null ? null : Split(select, ',').Select(o => o.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new JObject();
        // An OData service lists structural members with a null value by default; here, without
        // $select, they are dropped.
        foreach (var p in entity.Properties())
            // Without $select every structural member that has a value; an unexpanded null navigation is left out with them.
            if (p.Value is not (JObject or JArray) && (selected?.Contains(p.Name) ?? p.Value.Type != JTokenType.Null))
                result[p.Name] = p.Value;
        foreach (var item in expand is null ? [] : Split(expand, ','))
        {
            var open = item.IndexOf('(');
            var name = (open < 0 ? item : item[..open]).Trim();
            var options = open < 0 ? new Dictionary<string, string>() : Split(item[(open + 1)..item.LastIndexOf(')')], ';')
                .Select(o => o.Split('=', 2)).ToDictionary(o => o[0].Trim(), o => o.Length > 1 ? o[1] : "", StringComparer.OrdinalIgnoreCase);
            if (entity.Properties().FirstOrDefault(o => o.Name.Equals(name, Ci)) is not { } nav) continue;
            if (nav.Value is JArray children)
            {
                // An expanded collection is paged like a top-level one; its rest is at {entity}/{navigation}.
                var childPage = Page(children, options, $"{self}({entity["id"]})/{nav.Name}", pageSize);
                result[nav.Name] = childPage["value"];
                if (childPage["@odata.nextLink"] is { } link) result[nav.Name + "@odata.nextLink"] = link;
            }
            else result[nav.Name] = nav.Value is JObject o ? Project(o, options.GetValueOrDefault("$select"), options.GetValueOrDefault("$expand"), self, pageSize) : nav.Value;
        }
        return result;
    }

    /// <summary>Splits on <paramref name="separator"/> outside parentheses and quotes.</summary>
    internal static List<string> Split(string text, char separator)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '\'') quoted = !quoted;
            else if (!quoted && ch == '(') depth++;
            else if (!quoted && ch == ')') depth--;
            else if (!quoted && depth == 0 && ch == separator) { parts.Add(text[start..i]); start = i + 1; }
        }
        if (start < text.Length) parts.Add(text[start..]);
        return parts.Where(o => o.Trim().Length > 0).ToList();
    }

    /// <summary>A small OData $filter evaluator over JSON entities.</summary>
    private sealed class Filter(List<string> tokens)
    {
        private delegate object? Node(JToken entity, IReadOnlyDictionary<string, JToken> vars);
        private int at;

        /// <summary>
        /// Function calls such as contains, startswith or tolower and arithmetic operators such as
        /// add are not parsed here, so a filter that uses them throws FormatException, although
        /// OData defines them.
        /// </summary>
        public static Func<JToken, bool> Parse(string text) =>
            new Filter(Regex.Matches(text, @"'(?:[^']|'')*'|[(),:]|[^\s(),:']+").Select(m => m.Value).ToList()).Parse();

        private Func<JToken, bool> Parse()
        {
            var node = Or();
            if (at != tokens.Count) throw new FormatException($"Unexpected '{tokens[at]}' in $filter");
            return e => node(e, new Dictionary<string, JToken>()) is true;
        }

        private bool Next(string word) => at < tokens.Count && tokens[at].Equals(word, Ci) && ++at > 0;
        private void Expect(string word) { if (!Next(word)) throw new FormatException($"Expected '{word}' in $filter"); }
        private Node Or() => Chain("or", And, (a, b) => a || b);
        private Node And() => Chain("and", Unary, (a, b) => a && b);

        private Node Chain(string word, Func<Node> operand, Func<bool, bool, bool> join)
        {
            var left = operand();
            while (Next(word)) { var (a, b) = (left, operand()); left = (e, v) => join(a(e, v) is true, b(e, v) is true); }
            return left;
        }

        private Node Unary()
        {
            if (Next("not")) { var inner = Unary(); return (e, v) => inner(e, v) is not true; }
            var left = Primary();
            if (at < tokens.Count && tokens[at].ToLowerInvariant() is "eq" or "ne" or "gt" or "ge" or "lt" or "le")
            {
                var op = tokens[at++].ToLowerInvariant();
                var right = Primary();
                return (e, v) => Compare(op, left(e, v), right(e, v));
            }
            if (Next("in"))
            {
                Expect("(");
                var items = new List<Node>();
                while (!Next(")")) { items.Add(Primary()); Next(","); }
                return (e, v) => { var x = left(e, v); return items.Any(i => Compare("eq", x, i(e, v))); };
            }
            return left;
        }

        private Node Primary()
        {
            if (at >= tokens.Count) throw new FormatException("Unexpected end of $filter");
            var token = tokens[at++];
            if (token == "(") { var inner = Or(); Expect(")"); return inner; }
            if (token.StartsWith('\'')) { var text = token[1..^1].Replace("''", "'"); return (_, _) => text; }
            if (token is "true" or "false") { var b = token == "true"; return (_, _) => b; }
            if (token == "null") return (_, _) => null;
            if (Guid.TryParse(token, out var g) || decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out _)) { var literal = g != Guid.Empty ? g.ToString() : token; return (_, _) => literal; }
            var slash = token.LastIndexOf('/');
            if (slash > 0 && token[(slash + 1)..].ToLowerInvariant() is "any" or "all" && Next("("))
            {
                var (path, all) = (token[..slash], token.EndsWith("all", Ci));
                if (Next(")")) return (e, v) => Resolve(path, e, v) is JArray { Count: > 0 } || all;
                var variable = tokens[at++];
                Expect(":");
                var body = Or();
                Expect(")");
                return (e, v) => Resolve(path, e, v) is JArray items && (all
                    ? items.All(i => body(e, new Dictionary<string, JToken>(v) { [variable] = i }) is true)
                    : items.Any(i => body(e, new Dictionary<string, JToken>(v) { [variable] = i }) is true));
            }
            return (e, v) => Resolve(token, e, v) switch
            {
                JValue { Type: JTokenType.Boolean } b => (bool)b,
                JValue { Type: JTokenType.Null } => null,
                JValue j => Convert.ToString(j.Value, CultureInfo.InvariantCulture),
                null => null,
                var other => other.ToString(),
            };
        }

        private static JToken? Resolve(string path, JToken entity, IReadOnlyDictionary<string, JToken> vars)
        {
            var segments = path.Split('/');
            // A member the entity lacks resolves to null and compares as null, where an OData
            // service rejects an unknown property in $filter with an error.
            JToken? current = vars.TryGetValue(segments[0], out var bound) ? bound : entity.Type == JTokenType.Object ? ((JObject)entity).GetValue(segments[0], Ci) : null;
            foreach (var segment in segments.Skip(1)) current = current is JObject o ? o.GetValue(segment, Ci) : null;
            return current;
        }

        private static bool Compare(string op, object? left, object? right)
        {
            if (left is null || right is null)
                return op switch { "eq" => left is null && right is null, "ne" => !(left is null && right is null), _ => false };
            var (l, r) = (left is bool lb ? (lb ? "true" : "false") : left.ToString()!, right is bool rb ? (rb ? "true" : "false") : right.ToString()!);
            // Strings are compared ignoring case, and two values that both parse as numbers are
            // compared as numbers (so '10' gt '9' holds), unlike OData, where string comparison is
            // case-sensitive and never numeric.
            var order = decimal.TryParse(l, NumberStyles.Number, CultureInfo.InvariantCulture, out var ld) && decimal.TryParse(r, NumberStyles.Number, CultureInfo.InvariantCulture, out var rd)
                ? ld.CompareTo(rd) : string.Compare(l, r, Ci);
            return op switch { "eq" => order == 0, "ne" => order != 0, "gt" => order > 0, "ge" => order >= 0, "lt" => order < 0, _ => order <= 0 };
        }
    }
}
