/*
 * Tests the refresh entity manager and the property-audit processing against a fresh database for
 * each test, without the rewrite flag. The constructor gives the database a new name, seeds a
 * "Color" attribute type with a "Red" value and builds the manager on it. Test data goes in
 * through Store, which uses its own unit of work and saves. Stored reads with no tracking, so
 * assertions see what was persisted rather than what the manager's unit of work tracks.
 */
using System.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Services;
using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

/// <summary>The refresh without the rewrite flag: its entity manager and audit steps on a fresh catalogue.</summary>
public class RefreshEntityTests
{
    /// <summary>
    /// These IDs are static, so every test instance shares them, but each instance still writes to
    /// its own database.
    /// </summary>
    private static readonly Guid PimId = Guid.NewGuid();
    private static readonly Guid WebsiteId = Guid.NewGuid();
    private readonly JalnotecPimRefreshEntityManager manager;
    private readonly Guid colorId = Guid.NewGuid();

    public RefreshEntityTests()
    {
        // This must run before Store or the manager opens a unit of work; xUnit builds a new
        // instance for each test, so every test starts on an empty database.
        UnitOfWorkFactory.DatabaseName = Guid.NewGuid().ToString();
        Store(new AttributeType { Id = colorId, Name = "Color" });
        Store(new AttributeValue { Id = Guid.NewGuid(), AttributeTypeId = colorId, Value = "Red" });
        manager = new JalnotecPimRefreshEntityManager(new UnitOfWorkFactory(), null!);
    }

    [Fact]
    public void A_renamed_value_leaves_the_value_list_so_adding_its_old_name_again_creates_it()
    {
        // The first change renames "Red" to "Crimson". The second, with an empty old value and a
        // later sort order, adds "Red" again.
        var changes = new object[] { new { OldValue = "Red", NewValue = "Crimson", SortOrder = 1 }, new { OldValue = "", NewValue = "Red", SortOrder = 2 } };
        // The object goes through JSON into a DataSet, which gives a PropertyAudit table whose one
        // row carries the change list as a JSON string in StringValueBagChanges.
        var audit = JsonConvert.DeserializeObject<DataSet>(JsonConvert.SerializeObject(new { PropertyAudit = new[] { new { StringValueBagChanges = JsonConvert.SerializeObject(changes) } } }))!;

        ProcessAttributeValueChangeHandler.Handle(manager, manager.GetEntity<AttributeType>("Color"), audit.Tables[0].Rows[0]);
        // Saving is needed because Stored reads only persisted rows.
        manager.UnitOfWork.Save();

        // Two values means the renamed row no longer answered to "Red", so the second change
        // created a new value instead of matching the old one; Order sorts them alphabetically.
        Assert.Equal(["Crimson", "Red"], Stored<AttributeValue>().Select(o => o.Value).Order());
    }

    [Fact]
    public void A_category_looked_up_by_name_alone_is_the_named_one_and_keeps_its_pim_id()
    {
        // Both categories are on the same website, so only the name can tell them apart.
        Store(new Category { Id = Guid.NewGuid(), WebsiteId = WebsiteId, Name = "Sale", PimCategoryId = Guid.Empty },
            new Category { Id = Guid.NewGuid(), WebsiteId = WebsiteId, Name = "Outdoor", PimCategoryId = PimId });

        var category = manager.GetOrCreateCategory(WebsiteId, "Outdoor")!;

        Assert.Equal(("Outdoor", PimId), (category.Name, category.PimCategoryId));
    }

    [Fact]
    public void Categories_by_pim_id_include_stored_ones_when_one_is_already_tracked()
    {
        var otherWebsiteId = Guid.NewGuid();
        Store(new Category { Id = Guid.NewGuid(), WebsiteId = WebsiteId, Name = "Outdoor", PimCategoryId = PimId },
            new Category { Id = Guid.NewGuid(), WebsiteId = otherWebsiteId, Name = "Outdoor", PimCategoryId = PimId });

        // This lookup makes the manager's unit of work track the first category before the pim-id
        // query runs.
        Assert.NotNull(manager.GetCategory(WebsiteId, PimId));

        // OrderBy on the bool puts false first, so the expected order is this website, then the
        // other one, which exists only in storage.
        Assert.Equal([WebsiteId, otherWebsiteId], manager.GetCategoriesByPimCategoryId(PimId).Select(o => o.WebsiteId).OrderBy(o => o == otherWebsiteId));
    }

    [Fact]
    public void Product_links_of_a_value_include_stored_ones_when_one_is_already_tracked()
    {
        var valueId = Guid.NewGuid();
        Store(new ProductAttributeValue { Id = Guid.NewGuid(), AttributeValueId = valueId, ProductId = Guid.NewGuid() });
        // This link is inserted into the manager's own unit of work without a save, so it is
        // tracked but not stored.
        manager.UnitOfWork.GetRepository<ProductAttributeValue>().Insert(new ProductAttributeValue { Id = Guid.NewGuid(), AttributeValueId = valueId, ProductId = Guid.NewGuid() });

        // A count of two shows the stored link and the tracked one are combined.
        Assert.Equal(2, manager.GetProductAttributeValuesByAttributeId(valueId).Count);
    }

    [Fact]
    public void A_property_translation_in_an_unknown_language_is_skipped_and_the_others_are_saved()
    {
        var languageId = Guid.NewGuid();
        // Only "fr-ca" exists as a language, so the "es-mx" row has no match.
        Store(new Language { Id = languageId, LanguageCode = "fr-ca" });
        var audit = JsonConvert.DeserializeObject<DataSet>(JsonConvert.SerializeObject(new
        {
            PropertyAudit = Array.Empty<object>(),
            PropertyTranslation = new[] { new { PropertyName = "Color", Language = "es-mx", Key = "displayname", Value = "Color" }, new { PropertyName = "Color", Language = "fr-ca", Key = "displayname", Value = "Couleur" } },
        }))!;

        new JalnotecPimRefreshService(manager, new IntegrationConnectorSettings(), new UnitOfWorkFactory(), null!).ProcessPropertyAuditDataSet(audit);

        // Single fails unless exactly one translation was saved, the French one, linked to the
        // stored language.
        Assert.Equal((languageId, "Couleur"), Stored<TranslationProperty>().Select(o => (o.LanguageId, o.TranslatedValue)).Single());
    }

    /// <summary>
    /// Each call opens a new unit of work and saves it, so the rows are persisted apart from
    /// anything the manager tracks.
    /// </summary>
    private static void Store<T>(params T[] entities)
        where T : EntityBase
    {
        var unitOfWork = new UnitOfWorkFactory().GetUnitOfWork();
        foreach (var entity in entities)
        {
            unitOfWork.GetRepository<T>().Insert(entity);
        }

        unitOfWork.Save();
    }

    private static List<T> Stored<T>()
        where T : EntityBase => new UnitOfWorkFactory().GetUnitOfWork().GetRepository<T>().GetTableAsNoTracking().ToList();
}
