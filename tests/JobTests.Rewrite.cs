/*
 * Runs the refresh job with the rewrite feature flag on, after editing the default PIM data as
 * JSON to reach cases where existing rows must be matched. The cases are a taxonomy shared by two
 * websites, a second run over the same rows, and a brand already present under its PIM id.
 * KeptMappings replaces the data-access calls that query SQL Server with an in-memory store of id
 * mappings and with queries over the run's entities. One instance is handed to both runs of a
 * test, so mappings saved by the first run are found by the second.
 */
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Example;
using Newtonsoft.Json.Linq;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

/// <summary>The refresh with the rewrite flag, on catalogues that reach its matching of existing rows.</summary>
public sealed partial class JobTests
{
    [Fact]
    public void Rewrite_refresh_gives_each_website_of_a_taxonomy_its_own_parents_and_attribute_links()
    {
        // Adds a second PIM website, links the taxonomy to both, gives Outdoor the Color attribute
        // and adds Boots as its child, so each category should be written once per website.
        var pim = JObject.FromObject(Pim(rewrite: true));
        ((JArray)pim["websites"]!).Add(JObject.FromObject(new { id = Guid.NewGuid(), name = "Old" }));
        pim["taxonomies"]![0]!["websiteIds"] = new JArray(pim["websites"]!.Select(o => o["id"]));
        var outdoor = pim["categories"]![0]!;
        outdoor["properties"] = new JArray(new JObject { ["propertyId"] = Property(pim, "Color")["id"], ["sortOrder"] = 1 });
        ((JArray)pim["categories"]!).Add(new JObject { ["id"] = Guid.NewGuid(), ["taxonomyId"] = outdoor["taxonomyId"], ["parentId"] = outdoor["id"], ["name"] = "Boots" });
        using var run = Start(Commerce(), pim);
        run.Execute("JalnotecPimRefresh", jobLogger);

        var categories = Entities<Category>(run);
        Assert.Equal(2, categories.Count(o => o.Name == "Boots"));
        // Each Boots copy must hang under the Outdoor copy of its own website.
        Assert.All(categories.Where(o => o.Name == "Boots"), o => Assert.Equal(o.WebsiteId, categories.Single(p => p.Id == o.ParentId).WebsiteId));
        var links = Entities<CategoryAttributeType>(run);
        // Each Outdoor copy gets exactly one Color link.
        Assert.All(categories.Where(o => o.Name == "Outdoor"), o => Assert.Single(links, l => l.CategoryId == o.Id));
    }

    [Fact]
    public void Rewrite_refresh_updates_what_it_matched_instead_of_adding_it_again()
    {
        var pim = JObject.FromObject(Pim(rewrite: true));
        // The first Color value gets a fr-ca translation, which the second run must update rather
        // than insert again.
        Property(pim, "Color")["values"]![0]!["translations"] = new JObject { ["fr-ca"] = "Rouge" };
        using var run = Start(Commerce(), pim);
        var dataAccess = new KeptMappings(run);

        run.Execute("JalnotecPimRefresh", jobLogger, o => o.Add<IDataAccess>(dataAccess));
        Assert.Single(Products(run), o => o.ErpNumber == "P-100");

        run.Execute("JalnotecPimRefresh", jobLogger, o => o.Add<IDataAccess>(dataAccess));
        Assert.Single(Entities<TranslationProperty>(run), o => o.TranslatedValue == "Rouge");
    }

    [Fact]
    public void Rewrite_refresh_keeps_the_brand_whose_id_is_the_pim_id()
    {
        var brandId = Guid.NewGuid();
        var pim = JObject.FromObject(Pim(rewrite: true));
        ((JArray)pim["properties"]!).Add(JObject.FromObject(new { id = Guid.NewGuid(), name = "Brand", mappings = new[] { new { mappedToIscField = "Brand" } }, values = new[] { new { id = brandId, value = "Acme" } } }));
        var commerce = JObject.FromObject(Commerce());
        commerce["entities"]!["Brand"] = JArray.FromObject(new[] { new { Id = brandId, Name = "Acme", UrlSegment = "Acme" } });
        using var run = Start(commerce, pim);
        run.Execute("JalnotecPimRefresh", jobLogger);

        var brand = Assert.Single(Entities<Brand>(run));
        // One brand remains: the existing row keyed by the PIM value id, not a second copy.
        Assert.Equal((brandId, "Acme"), (brand.Id, brand.UrlSegment));
    }

    /// <summary>
    /// Single throws if the name is missing or appears twice.
    /// </summary>
    private static JToken Property(JObject pim, string name) => pim["properties"]!.Single(o => (string?)o["name"] == name);

    /// <summary>
    /// The connector's data access, answering here what SQL Server would and its stand-in does not:
    /// id mappings are kept from run to run, and products and ids are looked up in the run's store.
    /// </summary>
    private sealed class KeptMappings(JobRun run) : DataAccess(new DefaultConnectionStringProvider()), IDataAccess
    {
        /// <summary>
        /// Maps mapping type, complex id and PIM id to the commerce id; saving the same key again
        /// overwrites the entry.
        /// </summary>
        private readonly Dictionary<(IdMappingType Type, Guid ComplexId, Guid PimId), Guid> mappings = [];

        public new void SaveIdMappings(IdMappingCollection idMappings) =>
            idMappings.ForEach(o => mappings[(idMappings.CollectionMappingType, o.ComplexId, o.PimId)] = o.CommerceId);

        /// <summary>
        /// Returns every kept mapping of the given type, keyed by complex id and PIM id.
        /// </summary>
        public new Task<IReadOnlyDictionary<(Guid ComplexId, Guid PimId), Guid>> GetExistingSyncedItems(IdMappingType mappingType, TableValueParameterFilter<Guid>? pimIdsInBatch = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyDictionary<(Guid ComplexId, Guid PimId), Guid>>(mappings.Where(o => o.Key.Type == mappingType).ToDictionary(o => (o.Key.ComplexId, o.Key.PimId), o => o.Value));

        /// <summary>
        /// Builds the map from the kept mappings of this type and stores it on the context for
        /// later steps of the run.
        /// </summary>
        public new async Task<IdMap> SyncIdsForMappingType(IdMappingType idMapping, DataContext context, IReadOnlyDictionary<(Guid PimId, string NaturalKey), Guid>? pimItemsByNaturalKeyWithParentIfAvailable = null)
        {
            var map = new IdMap(await GetExistingSyncedItems(idMapping), idMapping);
            context.SetIdMap(map);
            return map;
        }

        /// <summary>
        /// ToDictionary throws if two matching products share an ERP number.
        /// </summary>
        public new Task<IReadOnlyDictionary<string, Guid>> GetExistingProductsByProductNumber(TableValueParameterFilter<string> productNumbers, TableValueParameterFilter<Guid> excludeIds, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<string, Guid>>(Products(run).Where(o => productNumbers.Contains(o.ErpNumber) && !excludeIds.Contains(o.Id)).ToDictionary(o => o.ErpNumber, o => o.Id));

        /// <summary>
        /// Keeps only the candidate ids that exist as TEntity rows in the run's store.
        /// </summary>
        public new Task<IReadOnlyCollection<Guid>> GetValidIdsForType<TEntity>(TableValueParameterFilter<Guid> possibleIds, CancellationToken cancellationToken = default)
            where TEntity : EntityBase => Task.FromResult<IReadOnlyCollection<Guid>>(Entities<TEntity>(run).Select(o => o.Id).Where(possibleIds.Contains).ToList());
    }
}
