// Replacement of the remote PIM service for the connector's runs and tests; serves the endpoints the
// connector calls from a JSON catalogue on 127.0.0.1. This file is the HTTP side: the listener, the
// epi-hmac check, the routes of every call the connector makes (notes/pim-api.md §0, E1–E29) and the
// writes (publish, syncisc, establishproducts, UpdateExternallyManagedProperties), each printed.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EPiServer.Turnstile.Contracts.Hmac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns.Pim;

public sealed class PimStandIn : IDisposable
{
    private static readonly TimeSpan SignatureLifetime = TimeSpan.FromMinutes(15);
    private readonly HttpListener listener;
    private readonly (string ClientId, byte[] Key) credentials;
    private readonly TextWriter output;

    private PimStandIn(HttpListener listener, Uri baseAddress, PimCatalogue catalogue, string clientId, byte[] key, TextWriter output)
    {
        (this.listener, BaseAddress, Catalogue, credentials, this.output) = (listener, baseAddress, catalogue, (clientId, key), output);
        _ = Task.Run(Serve);
    }

    /// <summary>The address to configure as the integration connection's Url, ending in "/".</summary>
    public Uri BaseAddress { get; }

    /// <summary>The live state; lock on it while reading during a run.</summary>
    public PimCatalogue Catalogue { get; }

    public static PimStandIn Start(string dataFilePath, string clientId, string base64Key, int port = 0, TextWriter? output = null)
    {
        var catalogue = PimCatalogue.Load(dataFilePath);
        var key = Convert.FromBase64String(base64Key);
        for (var attempt = 1; ; attempt++)
        {
            var chosen = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (port == 0 && attempt < 5) { listener.Close(); continue; } // taken in between: try another
            return new PimStandIn(listener, new Uri($"http://127.0.0.1:{chosen}/"), catalogue, clientId, key, output ?? Console.Out);
        }
    }

    public void Dispose() => listener.Close();

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            try { var context = await listener.GetContextAsync(); _ = Task.Run(() => Handle(context)); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        (int Status, JToken Body) reply;
        try
        {
            using var buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            var rawUrl = context.Request.RawUrl ?? "/";
            if (!Authorized(context.Request.Headers["Authorization"], context.Request.HttpMethod, rawUrl, body))
                reply = (401, Error("Missing or invalid epi-hmac signature."));
            else
                lock (Catalogue) reply = Route(context.Request.HttpMethod.ToUpperInvariant(), rawUrl, body);
        }
        catch (Exception e) { reply = (400, Error(e.Message)); } // bad input is the caller's fault: never 408 or 5xx

        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.Body.ToString(Formatting.None));
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException) { } // the caller went away or the service stopped
    }

    private static JObject Error(string message) => new(new JProperty("error", new JObject(new JProperty("message", message))));

    /// <summary>Rebuilds the signed message from the declaration's timestamp and nonce and compares signatures.</summary>
    private bool Authorized(string? header, string method, string rawUrl, byte[] body)
    {
        const string scheme = "epi-hmac ";
        if (header is null || !header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
            || !HmacDeclaration.TryParse(header[scheme.Length..].Trim(), out var declaration) || declaration is null
            || declaration.ApplicationKey != credentials.ClientId
            || (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(declaration.Timestamp)).Duration() > SignatureLifetime)
            return false;
        var message = new DefaultHmacMessageBuilder().AddApplicationKey(declaration.ApplicationKey).AddTarget(new Uri(rawUrl, UriKind.Relative))
            .AddMethod(method).AddBody(body).AddTimestamp(declaration.Timestamp).AddNonce(declaration.Nonce).ToMessage();
        var expected = new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(credentials.Key)).Create(message).Signature;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(declaration.Signature));
    }

    private void Print(string line)
    {
        lock (output) { output.WriteLine("PIM " + line); output.Flush(); }
    }

    private (int, JToken) Route(string method, string rawUrl, byte[] body)
    {
        var queryAt = rawUrl.IndexOf('?');
        var path = Uri.UnescapeDataString(queryAt < 0 ? rawUrl : rawUrl[..queryAt]);
        var query = (queryAt < 0 ? "" : rawUrl[(queryAt + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries).Select(o => o.Split('=', 2))
            .ToDictionary(o => Uri.UnescapeDataString(o[0]), o => o.Length > 1 ? Uri.UnescapeDataString(o[1]) : "", StringComparer.OrdinalIgnoreCase);
        if (!path.StartsWith("/odata/", StringComparison.OrdinalIgnoreCase)) return NotFound(path);

        // Segments "Name(arg='x',…)" become a lower-case route "a/b/c" plus the arguments.
        var segments = PimOData.Split(path["/odata/".Length..], '/').Select(Segment).ToList();
        var route = string.Join("/", segments.Select(o => o.Name.ToLowerInvariant()));
        var args = segments.SelectMany(o => o.Args).GroupBy(o => o.Key).ToDictionary(o => o.Key, o => o.First().Value, StringComparer.OrdinalIgnoreCase);
        string Arg(string name) => args.GetValueOrDefault(name) ?? "";
        int Int(string name, int fallback) => query.TryGetValue(name, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : fallback;
        var c = Catalogue;

        switch (method, route)
        {
            case ("GET", "systemsettings/all/false" or "systemsettings/all/true"):
                return (200, new JArray(c.Settings.Select(s => new JObject(new JProperty("name", s.Name), new JProperty("storageValue", s.StorageValue)))));
            case ("GET", "features"):
                return (200, JObject.FromObject(c.FeatureFlags));
            case ("GET", "products/initializegetproductsforpublishingv2"):
                if (!c.DynamicCategorySessions.Contains(Arg("sessionId"))) c.DynamicCategorySessions.Add(Arg("sessionId"));
                return (200, new JObject(new JProperty("isDone", true), new JProperty("executedProductToDynamicCategoryAssignments", DynamicCategoriesAssigned())));
            case ("GET", "products/initializegetproductsforpublishing"):
                return (200, new JObject(new JProperty("executedProductToDynamicCategoryAssignments", DynamicCategoriesAssigned())));
            case ("GET", "products/finalizegetproductsforpublishing"):
                return (200, new JObject(new JProperty("value", true)));
            case ("GET", _) when segments.Count == 5 && route.StartsWith("synccontracts/getrecordsforsync/", StringComparison.Ordinal):
                var bytes = PimProtos.RecordsForSync(c, segments[2].Name, int.Parse(segments[3].Name, CultureInfo.InvariantCulture),
                    int.Parse(segments[4].Name, CultureInfo.InvariantCulture), ProductFilter(query.GetValueOrDefault("filter")));
                // ReadAsAsync<byte[]> with the JSON formatter reads a base64 JSON string.
                return bytes is null ? NotFound(path) : (200, new JValue(Convert.ToBase64String(bytes)));
            case ("GET", "propertyaudits/getapprovedpropertiesforpublishing"):
                return DataSet(PimDataSets.PropertyAudits(c, Window(PimDataSets.Approved(c.PropertyAudits, Arg("environment")))));
            case ("GET", "categorytreeaudits/getapprovedcategorytreesforpublishing"):
                return DataSet(PimDataSets.CategoryTreeAudits(c, Window(PimDataSets.Approved(c.CategoryTreeAudits, Arg("environment")))));
            case ("GET", "categorytreepropertyaudits/getapprovedcategorytreepropertiesforpublishing"):
                return DataSet(PimDataSets.CategoryTreePropertyAudits(c, Window(PimDataSets.Approved(c.CategoryTreePropertyAudits, Arg("environment")))));
            case ("GET", "products/getproductsforpublishing"):
                var status = args.GetValueOrDefault("status") is { Length: > 0 } s ? s : "APPROVED";
                return DataSet(PimDataSets.Products(c, Window(PimDataSets.ProductsFor(c, status, Arg("environment")))));
            case ("POST", "propertyaudits/publish"):
                return Publish("property audits", AuditKeys(c.PropertyAudits, Body(body)["propertyAudits"], "propertyAudits"));
            case ("POST", "categorytreeaudits/publish"):
                return Publish("category tree audits", AuditKeys(c.CategoryTreeAudits, Body(body)["categoryTreeAudits"], "categoryTreeAudits"));
            case ("POST", "categorytreepropertyaudits/publish"):
                return Publish("category tree property audits", AuditKeys(c.CategoryTreePropertyAudits, Body(body)["categoryTreePropertyAudits"], "categoryTreePropertyAudits"));
            case ("POST", "products/publishproducts"):
                return Publish("products", (Body(body)["productNumbers"] as JArray ?? throw new FormatException("The body has no productNumbers list."))
                    .Select(o => (o.ToString(), (PimPublishable?)c.Product(o.ToString()))).ToList());
            case ("POST", "products/establishproducts"):
                return EstablishProducts(Body(body)["products"]);
            case ("POST", "productrelationships/syncisc" or "languages/syncisc" or "websites/syncisc" or "iscproductdictionaries/syncisc"):
                return SyncIsc(segments[0].Name, Body(body));
            case ("PUT", _) when segments.Count == 3 && route.StartsWith("products/updateexternallymanagedproperties/", StringComparison.Ordinal):
                return UpdateExternallyManagedProperties(Body(body));
            case ("GET", _) when segments.Count == 1 && segments[0].Args.Count == 0 && PimOData.EntitySet(c, segments[0].Name) is { } set:
                return (200, PimOData.Page(set, query, $"{BaseAddress}odata/{segments[0].Name}", c.ODataPageSize));
            case ("GET", _) when segments.Count == 2 && segments[0].Args.Count == 1 && PimOData.EntitySet(c, segments[0].Name) is { } parents:
                var parent = parents.FirstOrDefault(o => string.Equals(o["id"]?.ToString(), segments[0].Args[0].Value, StringComparison.OrdinalIgnoreCase));
                return parent?.GetValue(segments[1].Name, StringComparison.OrdinalIgnoreCase) is JArray children
                    ? (200, PimOData.Page(children, query, $"{BaseAddress}odata/{segments[0].Name}({segments[0].Args[0].Value})/{segments[1].Name}", c.ODataPageSize))
                    : NotFound(path);
            default:
                return NotFound(path);
        }

        IEnumerable<T> Window<T>(IEnumerable<T> items) => items.Skip(Int("$skip", 0)).Take(Int("$top", int.MaxValue));
    }

    private static (int, JToken) NotFound(string path) => (404, Error($"No resource at {path}."));
    private static (int, JToken) DataSet(string dataSetJson) => (200, new JObject(new JProperty("value", dataSetJson)));

    private static (string Name, List<KeyValuePair<string, string>> Args) Segment(string segment)
    {
        var open = segment.IndexOf('(');
        if (open < 0 || !segment.EndsWith(')')) return (segment, []);
        return (segment[..open], PimOData.Split(segment[(open + 1)..^1], ',').Select(o =>
        {
            var eq = o.IndexOf('=');
            var (name, value) = eq < 0 || o.TrimStart().StartsWith('\'') ? ("", o.Trim()) : (o[..eq].Trim(), o[(eq + 1)..].Trim());
            return KeyValuePair.Create(name, value.Length > 1 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1].Replace("''", "'") : value);
        }).ToList());
    }

    private static JObject Body(byte[] body)
    {
        using var reader = new JsonTextReader(new StreamReader(new MemoryStream(body), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader) as JObject ?? throw new FormatException("The body must be a JSON object.");
    }

    /// <summary>
    /// The product filter: base64url JSON {"Status":"APPROVED","DateFilter":null|date}. Only the
    /// status narrows the list; what is published has left it already.
    /// </summary>
    private static PimProtos.ProductFilter? ProductFilter(string? filter)
    {
        if (string.IsNullOrEmpty(filter)) return null;
        var base64 = filter.Replace('-', '+').Replace('_', '/');
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        var o = Body(Encoding.UTF8.GetBytes(json));
        return new(o.GetValue("Status", StringComparison.OrdinalIgnoreCase)?.ToString());
    }

    /// <summary>The assignment succeeds when every product's categories exist in the catalogue.</summary>
    private bool DynamicCategoriesAssigned() => Catalogue.Products.All(p => p.CategoryIds.All(id => Catalogue.Category(id) is not null));

    /// <summary>Marks each named item published; prints what was published, already published or unknown.</summary>
    private (int, JToken) Publish(string label, IEnumerable<(string Name, PimPublishable? Item)> items)
    {
        var (published, again, unknown) = (new List<string>(), new List<string>(), new List<string>());
        foreach (var (name, item) in items)
        {
            (item is null ? unknown : item.Published ? again : published).Add(name);
            if (item is { Published: false }) (item.Published, item.PublishedOn) = (true, DateTimeOffset.UtcNow);
        }
        Print($"publish {label}: {published.Count + again.Count + unknown.Count} received; published {List(published)}; already published {List(again)}; unknown {List(unknown)}");
        return (200, new JObject(new JProperty("published", published.Count)));
    }

    private static IEnumerable<(string, PimPublishable?)> AuditKeys<T>(List<T> audits, JToken? keys, string listName) where T : PimAudit =>
        (keys as JArray ?? throw new FormatException($"The body has no {listName} list.")).Select(k =>
        {
            var on = DateTimeOffset.Parse(k.Value<string>("createdOn") ?? "", CultureInfo.InvariantCulture);
            var sequence = k.Value<int>("createdOnSequence");
            return ($"{on:o}#{sequence}", (PimPublishable?)audits.FirstOrDefault(a => a.CreatedOnSequence == sequence
                && DateTimeOffset.TryParse(a.CreatedOn, CultureInfo.InvariantCulture, out var d) && d == on));
        }).ToList();

    private static string List(List<string> items) => items.Count == 0 ? "0" : $"{items.Count} ({string.Join(", ", items)})";

    /// <summary>Per product: Added (and stored as a DRAFT) for a new number, Skipped for a known one, Error without a number.</summary>
    private (int, JToken) EstablishProducts(JToken? products)
    {
        var reply = new JObject();
        var items = (products as JArray ?? throw new FormatException("The body has no products.")).Select(o => o as JObject ?? []).ToList();
        foreach (var (fields, index) in items.Select((o, i) => (o, i + 1)))
        {
            Catalogue.EstablishedProducts.Add(fields);
            string? Field(params string[] names) => names.Select(n => fields.GetValue(n, StringComparison.OrdinalIgnoreCase)?.ToString().Trim()).FirstOrDefault(v => v is { Length: > 0 });
            var number = Field("erpNumber", "productNumber", "number");
            if (number is null) { reply[$"(no number: product {index})"] = "Error"; continue; }
            if (Catalogue.Product(number) is not null) { reply[number] = "Skipped"; continue; }
            Catalogue.Products.Add(new PimProduct
            {
                Id = Guid.NewGuid(), ProductNumber = number, Status = "DRAFT", ProductTitle = Field("shortDescription", "productTitle", "name") ?? number,
                UrlSegment = Field("urlSegment") ?? "", Values = fields.Properties().Where(p => Catalogue.PropertyNamed(p.Name) is not null)
                    .ToDictionary(p => Catalogue.PropertyNamed(p.Name)!.Name, p => p.Value, StringComparer.OrdinalIgnoreCase),
            });
            reply[number] = "Added";
        }
        List<string> With(string status) => reply.Properties().Where(p => (string?)p.Value == status).Select(p => p.Name).ToList();
        Print($"establishproducts: {items.Count} received; added {List(With("Added"))}; skipped {List(With("Skipped"))}; errors {List(With("Error"))}");
        return (200, reply);
    }

    private (int, JToken) SyncIsc(string resource, JObject body)
    {
        var (listName, identity) = resource.ToLowerInvariant() switch
        {
            "productrelationships" => ("productRelationships", "name"),
            "languages" => ("languages", "languageCode"),
            "websites" => ("websites", "iscWebsiteId"),
            _ => ("iscProductDictionaries", "fieldName"),
        };
        var received = body.GetValue(listName, StringComparison.OrdinalIgnoreCase) as JArray ?? throw new FormatException($"The body has no {listName} list.");
        static List<string> Keys(JArray? items, string identity) => (items ?? []).Select(o => o[identity]?.ToString() ?? "").ToList();
        var (before, now) = (Keys(Catalogue.SyncPushes.GetValueOrDefault(listName), identity), Keys(received, identity)); // by identity
        Catalogue.SyncPushes[listName] = received;
        Print($"syncisc {listName}: {now.Count} received; stored [{string.Join(", ", now)}]; new {List(now.Except(before).ToList())}; dropped {List(before.Except(now).ToList())}");
        return (200, new JObject(new JProperty("received", now.Count)));
    }

    /// <summary>
    /// Applies each value to a known product and a known, externally managed property (matched by
    /// its name or by the commerce field it maps to). Products: "" when changed, "ProductNotUpdated"
    /// when nothing changed, "ProductNotFound" when unknown; unknown properties go to PropertyErrors.
    /// </summary>
    private (int, JToken) UpdateExternallyManagedProperties(JObject body)
    {
        var (products, errors) = (new JObject(), new JObject());
        foreach (var entry in body.Properties())
        {
            if (Catalogue.Product(entry.Name) is not { } product)
            {
                products[entry.Name] = "ProductNotFound";
                Print($"UpdateExternallyManagedProperties: product {entry.Name} not found");
                continue;
            }
            var changes = new List<string>();
            foreach (var value in (entry.Value as JObject ?? new JObject()).Properties())
            {
                var property = Catalogue.PropertyNamed(value.Name) ?? Catalogue.Properties.FirstOrDefault(p =>
                    p.Mappings.Any(m => m.MappedToIscField.Equals(value.Name, StringComparison.OrdinalIgnoreCase)));
                if (property is null || !property.IsExternallyManaged)
                {
                    errors[value.Name] = property is null ? $"Property '{value.Name}' does not exist." : $"Property '{value.Name}' is not externally managed.";
                    continue;
                }
                var old = product.Values.GetValueOrDefault(property.Name);
                if (value.Value.Type == JTokenType.Null ? old is null : JToken.DeepEquals(old, value.Value)) continue;
                if (value.Value.Type == JTokenType.Null) product.Values.Remove(property.Name);
                else product.Values[property.Name] = value.Value.DeepClone();
                changes.Add($"{property.Name}: {old?.ToString(Formatting.None) ?? "null"} -> {value.Value.ToString(Formatting.None)}");
            }
            products[entry.Name] = changes.Count > 0 ? "" : "ProductNotUpdated";
            Print($"UpdateExternallyManagedProperties: {product.ProductNumber} " + (changes.Count > 0 ? string.Join("; ", changes) : "unchanged"));
        }
        if (errors.Count > 0) Print($"UpdateExternallyManagedProperties: property errors {string.Join("; ", errors.Properties().Select(p => p.Value))}");
        return (200, new JObject(new JProperty("Products", products), new JProperty("PropertyErrors", errors)));
    }
}
