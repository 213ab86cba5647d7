/*
 * Runs the connector's jobs by postprocessor name through JobRun, each on a commerce file and a
 * PIM file written from objects built by Commerce and Pim. Each test checks the rows saved to the
 * commerce store, the pushes, products and audits recorded by the run's PIM catalogue, the SQL
 * rows, and the logger lines. Tests vary the data through the builders' parameters or by editing
 * the built objects as JSON before Start serializes them. Two tests call ProductConverter directly
 * on a dataset fetched from the PIM.
 */
using System.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Helpers;
using Jalnotec.Pim.Connector.B2BCommerce.ProductSync;
using Jalnotec.Pim.Connector.B2BCommerce.Services;
using Jalnotec.Pim.Example;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns.Pim;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

/// <summary>Each job run by name through the example host, against the stand-ins, on data made here.</summary>
public sealed partial class JobTests : IDisposable
{
    /// <summary>
    /// Fixed ids tie rows together across both files: PimWebsiteId maps to WebsiteId, and the PIM
    /// products reference CategoryId and AssetId.
    /// </summary>
    private const string ConnectionId = "0c1d6c1e-0000-4000-8000-000000000001";
    private const string WebsiteId = "3eb00000-0000-4000-8000-000000000001";
    private const string PimWebsiteId = "a0000000-0000-4000-8000-000000000001";
    private const string CategoryId = "f0000000-0000-4000-8000-000000000001";
    private const string AssetId = "a5000000-0000-4000-8000-000000000001";

    /// <summary>
    /// One temporary folder per test instance holds every file Start writes; Dispose removes it
    /// with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("jobs").FullName;
    private readonly StringWriter pimOutput = new();
    /// <summary>
    /// Shared by every run in a test, so its lines accumulate across runs.
    /// </summary>
    private readonly JobLogger jobLogger = new();

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Sync_pushes_relationships_languages_websites_and_fields_computed_from_commerce_rows()
    {
        using var run = Start(Commerce(), Pim());
        run.Execute("JalnotecPimSync", jobLogger);

        var pushes = run.Pim.Catalogue.SyncPushes;
        // Of the two relationship values only Accessory is pushed; Retired was deactivated a day
        // before the run.
        Assert.Equal(["Accessory"], pushes["productRelationships"].Select(o => (string?)o["name"]));
        // Of the three commerce languages only en-us, the default and the only one linked to a
        // website, is pushed, and of the two websites only the active Main one.
        Assert.Equal(["en-us"], pushes["languages"].Select(o => (string?)o["languageCode"]));
        Assert.Equal([WebsiteId], pushes["websites"].Select(o => (string?)o["iscWebsiteId"]));
        var fields = pushes["iscProductDictionaries"].Select(o => (string?)o["fieldName"]).ToList();
        Assert.Contains("WarrantyYears", fields);
        // The product fields come first and the two special fields close the list.
        Assert.Equal(["_Attribute", "_Specification"], fields[^2..]);
        // The seeded refresh definition with only Status is expected to have been turned into a
        // publish definition.
        AssertJobDefinitionsCleanedUp(run);
    }

    [Fact]
    public void UpdateExternalProperties_sends_changed_values_of_fields_synced_to_the_pim()
    {
        using var run = Start(Commerce(), Pim());
        run.Execute("JalnotecPimUpdateExternalProperties", jobLogger);

        var product = run.Pim.Catalogue.Product("P-100")!;
        // Commerce holds Waterproof and custom value 3 where the PIM holds Boot and 1, so both are
        // sent. InternalNote also differs, but it is not synced to the PIM, so its PIM value stays
        // secret.
        Assert.Equal("Waterproof", (string)product.Values["ShortDescription"]);
        Assert.Equal("3", (string)product.Values["WarrantyYears"]);
        Assert.Equal("secret", (string)product.Values["InternalNote"]);
        // P-999 exists in commerce but not in the PIM, and the job logs the PIM's answer for it as
        // a warning.
        Assert.Contains(jobLogger.Lines, o => o.StartsWith("Warning: ") && o.Contains("\"P-999\":\"ProductNotFound\""));
    }

    [Fact]
    public void EstablishProducts_sends_the_waiting_products_and_counts_the_answers()
    {
        // Three waiting transfers: one already in the PIM, one only in commerce and one with a
        // blank number.
        using var run = Start(Commerce(productTransfers: ["P-100", "P-999", ""]), Pim());
        var postprocessor = run.Execute("JalnotecPimEstablishProducts", jobLogger);

        Assert.Contains("Info: Found 3 products to establish in Jalnotec Pim", jobLogger.Lines);
        // All three count as records, and only P-999 counts as added.
        Assert.Equal((3, 1), (postprocessor.IntegrationJob.RecordCount, postprocessor.IntegrationJob.RecordsAdded));
        // Only the added product's transfer row is removed; the skipped and errored ones stay.
        Assert.Equal(["P-100", ""], run.SqlServer.Rows("dbo.ProductTransfer").Select(o => o["ERPNumber"]));
        Assert.Equal("DRAFT", run.Pim.Catalogue.Product("P-999")!.Status);
        Assert.Contains("Info: Finished establishing products in Jalnotec Pim. 1 products added, 1 products skipped, 1 products errored", jobLogger.Lines);
        AssertJobDefinitionsCleanedUp(run);
    }

    [Fact]
    public void Refresh_pulls_audits_categories_and_products_into_the_catalogue_and_publishes_them()
    {
        using var run = Start(Commerce(), Pim());
        // Gives P-100 a fr-ca content translation, which should be the one row loaded into the
        // content translation temp table.
        run.Pim.Catalogue.Product("P-100")!.Translations["fr-ca"]["ProductContent"] = "<p>Une botte</p>";
        run.Execute("JalnotecPimRefresh", jobLogger);

        // The PIM value Boot replaces the commerce value Waterproof.
        Assert.Equal("Boot", Products(run).Single(o => o.ErpNumber == "P-100").ShortDescription);
        Assert.Contains(Entities<Category>(run), o => o.PimCategoryId == Guid.Parse(CategoryId) && o.Name == "Outdoor");
        // The PIM value 1 replaces the commerce custom value 3.
        Assert.Equal("1", Entities<CustomProperty>(run).Single(o => o.Name == "WarrantyYears").Value);
        Assert.True(run.Pim.Catalogue.Product("P-100")!.Published);
        Assert.True(run.Pim.Catalogue.CategoryTreeAudits.Single().Published);
        Assert.Equal(1, run.SqlServer.LoadedRows("#ProductContentTranslation"));
    }

    [Fact]
    public void Refresh_outside_publishing_syncs_the_category_trees_also_when_a_category_has_no_taxonomy()
    {
        // Commerce runs as Staging while the PIM publishes to Production. With a lookback of 7
        // days and Guid.Empty as the category's taxonomy id, the product must still be refreshed.
        using var run = Start(Commerce(lookbackDays: "7"), Pim(taxonomy: false));
        run.Execute("JalnotecPimRefresh", jobLogger);

        Assert.Equal("Boot", Products(run).Single(o => o.ErpNumber == "P-100").ShortDescription);
    }

    [Fact]
    public void Publish_runs_only_in_the_publishing_environment()
    {
        // Staging differs from the PIM's active publishing environment, so the publish job logs an
        // error and publishes nothing.
        using (var staging = Start(Commerce(), Pim()))
        {
            staging.Execute("JalnotecPimPublish", jobLogger);
            Assert.False(staging.Pim.Catalogue.Product("P-100")!.Published);
            Assert.Contains(jobLogger.Lines, o => o.StartsWith("Error: Unable to execute the JobPostprocessorJalnotecPimPublish job"));
        }

        // Production matches the PIM setting, so the product is refreshed and published.
        using var production = Start(Commerce(environment: "Production", lookbackDays: "7"), Pim());
        production.Execute("JalnotecPimPublish", jobLogger);
        Assert.Equal("Boot", Products(production).Single(o => o.ErpNumber == "P-100").ShortDescription);
        Assert.True(production.Pim.Catalogue.Product("P-100")!.Published);
    }

    [Fact]
    public void Refresh_with_the_rewrite_flag_runs_the_product_step()
    {
        using var run = Start(Commerce(), Pim(rewrite: true));
        run.Execute("JalnotecPimRefresh", jobLogger);

        var color = Entities<AttributeType>(run).Single(o => o.Name == "Color");
        // Attribute values come from the PIM Color property; Order sorts them, so Blue comes
        // before Red regardless of display sequence.
        Assert.Equal(["Blue", "Red"], Entities<AttributeValue>(run).Where(o => o.AttributeTypeId == color.Id).Select(o => o.Value).Order());
        Assert.Contains(Entities<Category>(run), o => o.PimCategoryId == Guid.Parse(CategoryId) && o.Name == "Outdoor");
        // With the flag, the expected short description is the PIM productTitle, Trail Boot, not
        // the Boot value the other refresh tests expect.
        Assert.Contains(Products(run), o => o.ErpNumber == "P-100" && o.ShortDescription == "Trail Boot");
        // Cutting at " in " drops whatever follows the message before the comparison.
        Assert.Contains("Info: Completed products processing", jobLogger.Lines.Select(o => o.Split(" in ")[0]));
        Assert.True(run.Pim.Catalogue.Product("P-100")!.Published);
    }

    [Fact]
    public void RefreshV2_runs_its_audit_syncs_and_publishes_approved_products()
    {
        using var run = Start(Commerce(), Pim());
        run.Execute("JalnotecPimRefreshV2", jobLogger);

        Assert.Contains("Debug: PropertyAuditSync Started.", jobLogger.Lines);
        Assert.Contains("Debug: CategoryTreePropertyAuditSync Started.", jobLogger.Lines);
        // P-100 is APPROVED and gets published; P-200 is DRAFT and does not.
        Assert.True(run.Pim.Catalogue.Product("P-100")!.Published);
        Assert.False(run.Pim.Catalogue.Product("P-200")!.Published);
        AssertJobDefinitionsCleanedUp(run);
    }

    [Fact]
    public void A_job_stops_on_a_blank_connection_id_or_a_refused_or_timed_out_call()
    {
        // A blank id in the integration connector settings; the system setting still holds the
        // real one.
        using (var blank = Start(Commerce(connectionId: " "), Pim()))
        {
            var error = Assert.Throws<ArgumentException>(() => blank.Execute("JalnotecPimSync", jobLogger));
            Assert.Equal("Jalnotec Pim Integration Connection Id is null.", error.Message);
        }

        using var refused = Start(Commerce(), Pim());
        var unitOfWork = refused.UnitOfWorkFactory.GetUnitOfWork();
        // Replacing the stored password makes the client sign with the wrong key, so the first
        // call is refused and nothing is pushed.
        unitOfWork.GetRepository<IntegrationConnection>().Get(ConnectionId)!.Password = Convert.ToBase64String("not the key"u8.ToArray());
        unitOfWork.Save();

        var refusal = Assert.ThrowsAny<Exception>(() => refused.Execute("JalnotecPimSync", jobLogger));
        Assert.Contains("Status Code: Unauthorized", refusal.Message);
        Assert.Empty(refused.Pim.Catalogue.SyncPushes);

        using var unanswered = Start(Commerce(), Pim());
        // Timeouts surface as an OperationCanceledException or a subtype, which ThrowsAny accepts;
        // both a sync and a V2 refresh are tried.
        Assert.ThrowsAny<OperationCanceledException>(() => unanswered.Execute("JalnotecPimSync", jobLogger, o => o.Add<HttpConnectionHandler>(new UnansweredConnection())));
        Assert.ThrowsAny<OperationCanceledException>(() => unanswered.Execute("JalnotecPimRefreshV2", jobLogger, o => o.Add<HttpConnectionHandler>(new UnansweredConnection())));
    }

    [Fact]
    public void ProductConverter_builds_a_product_with_its_image_and_translations()
    {
        using var run = Start(Commerce(), Pim());
        var unitOfWork = run.UnitOfWorkFactory.GetUnitOfWork();
        // Builds the product sync context by hand, without running a job, so the converter can be
        // called directly.
        var context = new DataContextFactory().Create<ProductSyncContext>(unitOfWork, new EntityDefinitionProvider(run.UnitOfWorkFactory), new IntegrationConnectorSettings(), new EntityCacheRunnerHelper(run.UnitOfWorkFactory), jobLogger);
        var connection = unitOfWork.GetRepository<IntegrationConnection>().Get(ConnectionId)!;
        var json = new JalnotecPimApiService(new HttpConnectionHandler()).DoGetEntitiesForPublishingRequest(connection, "odata/products/getproductsforpublishing", "Staging", "APPROVED", "null", 10, 0);
        // The response's value property is itself a JSON string holding a serialized DataSet, so
        // it is parsed twice.
        var dataSet = JsonConvert.DeserializeObject<DataSet>((string)JObject.Parse(json)["value"]!)!;

        // Single holds because only the approved P-100 comes back.
        var record = new ProductConverter().ConvertDataset(dataSet, context).Single();

        Assert.Equal(("P-100", "Boot"), (record.Product!.ErpNumber, record.Product.ShortDescription));
        var image = record.Product.ProductImages.Single();
        // The image takes its path and alt text from the PIM asset's urlLarge and altText.
        Assert.Equal(("/img/boot.jpg", "A boot"), (image.LargeImagePath, image.AltText));
        Assert.Contains(record.ProductPropertyTranslations, o => o.Language == "fr-ca" && o.Value == "Botte");
        // Product translations come from the product's fr-ca values, image translations from the
        // asset's.
        Assert.Contains(record.ProductImagePropertyTranslations, o => o.Language == "fr-ca" && o.Value == "Une botte");
    }

    [Fact]
    public void ProductConverter_keeps_every_row_of_a_kind_and_gives_new_categories_and_style_parents_their_ids()
    {
        var (image, manual, sheet, height, width, size, sizes, styleClass, styleTrait) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var commerce = JObject.FromObject(Commerce());
        // An existing style class named like the parent product, with a Size trait that the
        // child's value must reuse.
        commerce["entities"]!["StyleClass"] = JArray.FromObject(new[] { new { Id = styleClass, Name = "P-100" } });
        commerce["entities"]!["StyleTrait"] = JArray.FromObject(new[] { new { Id = styleTrait, StyleClassId = styleClass, Name = "Size" } });
        var pim = JObject.FromObject(Pim());
        // Concat appends the extra assets and properties to the default arrays.
        pim.Merge(JObject.FromObject(new
        {
            assets = new[] { new { id = image, name = "boot2", assetType = "image" }, new { id = manual, name = "manual", assetType = "document" }, new { id = sheet, name = "sheet", assetType = "document" } },
            properties = new object[] { new { id = height, name = "Height", mappings = new[] { new { mappedToIscField = "_Specification" } } }, new { id = width, name = "Width", mappings = new[] { new { mappedToIscField = "_Specification" } } }, new { id = size, name = "Size", displayName = "Size" } },
            variantTypes = new[] { new { id = sizes, properties = new[] { new { propertyId = size, values = new[] { new { name = "S" }, new { name = "M" } } } } } },
        }), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Concat });
        pim["categories"]![0]!["properties"] = JArray.FromObject(new[] { new { propertyId = height }, new { propertyId = width } });
        // Replaces the default products. P-100 gets the first asset, the new image, two documents,
        // two specifications and two accessories. P-101 is its Size S variant with blank
        // specifications, and P-102 sits under a parent number that exists nowhere.
        pim["products"] = JArray.FromObject(new object[]
        {
            new { productNumber = "P-100", categoryIds = new[] { CategoryId }, variantTypeId = sizes, values = new { WarrantyYears = "1", InternalNote = "secret", Height = "10", Width = "20" }, assets = new[] { Guid.Parse(AssetId), image, manual, sheet }.Select((o, i) => new { assetId = o, sortOrder = i }), relatedProducts = new[] { new { productNumber = "P-300", relationship = "Accessory" }, new { productNumber = "P-400", relationship = "Accessory" } } },
            new { productNumber = "P-101", parent = "P-100", variantTypeId = sizes, values = new { Size = "S", Height = "", Width = "" } },
            new { productNumber = "P-102", parent = "P-900" },
        });
        using var run = Start(commerce, pim);
        var unitOfWork = run.UnitOfWorkFactory.GetUnitOfWork();
        var context = new DataContextFactory().Create<ProductSyncContext>(unitOfWork, new EntityDefinitionProvider(run.UnitOfWorkFactory), new IntegrationConnectorSettings(), new EntityCacheRunnerHelper(run.UnitOfWorkFactory), jobLogger);
        var json = new JalnotecPimApiService(new HttpConnectionHandler()).DoGetEntitiesForPublishingRequest(unitOfWork.GetRepository<IntegrationConnection>().Get(ConnectionId)!, "odata/products/getproductsforpublishing", "Staging", "APPROVED", "null", 10, 0);
        var dataSet = JsonConvert.DeserializeObject<DataSet>((string)JObject.Parse(json)["value"]!)!;

        var records = new ProductConverter().ConvertDataset(dataSet, context).ToDictionary(o => o.ErpNumber);

        var (parent, child, orphan) = (records["P-100"], records["P-101"], records["P-102"].Product!);
        var category = parent.Categories.Single();
        Assert.NotEqual(Guid.Empty, category.Id);
        // Category attribute types follow the order of the category's properties.
        Assert.Equal(["Height", "Width"], category.CategoryAttributeTypes.Select(o => o.AttributeType.Name));
        // The parent has two images, two documents and two specifications; the child's blank
        // Height and Width become two inactive specifications.
        Assert.Equal((2, 2, 2, 2), (parent.Product!.ProductImages.Count, parent.Product.Documents.Count, parent.Product.Specifications.Count, child.InactiveSpecifications.Count));
        // Height and Width go to specifications, so only the two remaining values become custom
        // properties.
        Assert.Equal(["InternalNote", "WarrantyYears"], parent.CustomProperties.Select(o => o.Name).Order());
        Assert.Equal(["P-300", "P-400"], parent.ProductsForRelatedProducts.Select(o => o.ErpNumber));
        Assert.Equal(["S", "M"], parent.AddStyleTraitValues.Select(o => o.Value));
        Assert.Equal(styleTrait, child.Product!.StyleTraitValues.Single().StyleTraitId);
        // The orphan gets a new style parent with a non-empty id, which its StyleParentId also
        // holds.
        Assert.Equal((orphan.StyleParent!.Id, false), (orphan.StyleParentId!.Value, orphan.StyleParent.Id == Guid.Empty));
        dataSet.Tables.Remove("Product");
        // With the Product table removed, the converter returns no records.
        Assert.Empty(new ProductConverter().ConvertDataset(dataSet, context));
    }

    private static List<Product> Products(JobRun run) => Entities<Product>(run);

    /// <summary>
    /// Reads every row of T through a new unit of work without tracking, so it sees what the run
    /// saved.
    /// </summary>
    private static List<T> Entities<T>(JobRun run)
        where T : EntityBase => run.UnitOfWorkFactory.GetUnitOfWork().GetRepository<T>().GetTableAsNoTracking().ToList();

    /// <summary>
    /// Expects the single seeded definition, a refresh with only Status, to have become a publish
    /// definition carrying the connection id and DisableDataDeletes.
    /// </summary>
    private static void AssertJobDefinitionsCleanedUp(JobRun run)
    {
        var definition = run.UnitOfWorkFactory.GetUnitOfWork().GetRepository<JobDefinition>().GetTableAsNoTracking()
            .Include(o => o.JobDefinitionParameters).Single();
        Assert.Equal(("JalnotecPimPublish", Guid.Parse(ConnectionId)), (definition.PostProcessor, definition.IntegrationConnectionId));
        Assert.Contains(definition.JobDefinitionParameters, o => o.Name == "DisableDataDeletes");
    }

    private JobRun Start(object commerce, object pim) => JobRun.Start(Write("commerce.json", commerce), Write("pim.json", pim), pimOutput);

    private string Write(string name, object content)
    {
        // The GUID prefix gives each call its own file, so tests that start several runs keep
        // their files apart.
        var path = Path.Combine(folder, Guid.NewGuid() + name);
        File.WriteAllText(path, JsonConvert.SerializeObject(content));
        return path;
    }

    /// <summary>
    /// Default commerce data: a ProductTransfer table (empty unless productTransfers is given), the
    /// app environment, the connector setting, the job's LookbackDays and entity rows. connectionId
    /// changes only the connector setting; the IntegrationConnection and SystemSetting rows keep
    /// ConnectionId. The rows include three languages, with en-us the default and the only one
    /// linked to a website, and an active and an inactive website. They also hold an active and a
    /// deactivated relationship value, three product fields (InternalNote not synced), and products
    /// P-100, P-999 and a blank number, with two custom properties on P-100.
    /// </summary>
    private static object Commerce(string environment = "Staging", string lookbackDays = "", string connectionId = ConnectionId, string[]? productTransfers = null) => new
    {
        sqlTables = new Dictionary<string, object> { ["dbo.ProductTransfer"] = (productTransfers ?? []).Select(o => new { ERPNumber = o }) },
        appSettings = new { Environment = environment },
        integrationConnectorSettings = new { JalnotecPimIntegrationConnectionId = connectionId },
        jobParameters = new { LookbackDays = lookbackDays },
        entities = new Dictionary<string, object[]>
        {
            ["IntegrationConnection"] = [new { Id = ConnectionId }],
            ["SystemSetting"] = [new { Id = Guid.NewGuid(), Name = "IntegrationConnector_JalnotecPimIntegrationConnectionId", Value = ConnectionId }],
            ["JobDefinition"] = [new { Id = Guid.NewGuid(), PostProcessor = "JalnotecPimRefresh", JobDefinitionParameters = new[] { new { Id = Guid.NewGuid(), Name = "Status" } } }],
            ["Language"] =
            [
                new { Id = "1a000000-0000-4000-8000-000000000001", LanguageCode = "en-us", IsDefault = true },
                new { Id = "1a000000-0000-4000-8000-000000000002", LanguageCode = "de-de", IsDefault = false },
                new { Id = "1a000000-0000-4000-8000-000000000003", LanguageCode = "fr-ca", IsDefault = false },
            ],
            ["Website"] = [new { Id = WebsiteId, Name = "Main", IsActive = true }, new { Id = Guid.NewGuid(), Name = "Old", IsActive = false }],
            ["WebsiteLanguage"] = [new { Id = Guid.NewGuid(), WebsiteId, LanguageId = "1a000000-0000-4000-8000-000000000001" }],
            ["Persona"] = [new { Id = Guid.NewGuid(), IsDefault = true }],
            ["SystemList"] = [new { Id = "5157e000-0000-4000-8000-000000000001", Name = "ProductRelationship" }],
            ["SystemListValue"] =
            [
                new { Id = Guid.NewGuid(), SystemListId = "5157e000-0000-4000-8000-000000000001", Name = "Accessory", DeactivateOn = (DateTimeOffset?)null },
                new { Id = Guid.NewGuid(), SystemListId = "5157e000-0000-4000-8000-000000000001", Name = "Retired", DeactivateOn = (DateTimeOffset?)DateTimeOffset.Now.AddDays(-1) },
            ],
            ["EntityConfiguration"] = [new { Id = "e0000000-0000-4000-8000-000000000001", Name = "product" }],
            ["PropertyConfiguration"] =
            [
                new { Id = Guid.NewGuid(), EntityConfigurationId = "e0000000-0000-4000-8000-000000000001", Name = "ShortDescription", SyncToPim = true },
                new { Id = Guid.NewGuid(), EntityConfigurationId = "e0000000-0000-4000-8000-000000000001", Name = "WarrantyYears", SyncToPim = true },
                new { Id = Guid.NewGuid(), EntityConfigurationId = "e0000000-0000-4000-8000-000000000001", Name = "InternalNote", SyncToPim = false },
            ],
            ["Product"] = [new { Id = "90000000-0000-4000-8000-000000000001", ErpNumber = "P-100", ShortDescription = "Waterproof" }, new { Id = Guid.NewGuid(), ErpNumber = "P-999" }, new { Id = Guid.NewGuid(), ErpNumber = "" }],
            ["CustomProperty"] =
            [
                new { Id = Guid.NewGuid(), ParentId = "90000000-0000-4000-8000-000000000001", ParentTable = "Product", Name = "WarrantyYears", Value = "3" },
                new { Id = Guid.NewGuid(), ParentId = "90000000-0000-4000-8000-000000000001", ParentTable = "Product", Name = "InternalNote", Value = "changed" },
            ],
        },
    };

    /// <summary>
    /// Default PIM data: Production as the active publishing environment, the rewrite flag, en-us
    /// and fr-ca, and one image asset with a fr-ca translation. It also has the Main website mapped
    /// to WebsiteId, three externally managed properties mapped to same-named fields, and Color
    /// mapped to _Attribute with Red and Blue. Last come one taxonomy and products P-100 (approved)
    /// and P-200 (draft). categories false leaves out the category, P-100's category link and the
    /// audit; taxonomy false gives the category Guid.Empty as taxonomy id.
    /// </summary>
    private static object Pim(bool rewrite = false, bool categories = true, bool taxonomy = true) => new
    {
        settings = new[] { new { name = "ACTIVE_PUBLISHING_ENVIRONMENT", storageValue = "Production" } },
        featureFlags = new Dictionary<string, bool> { ["commerce-performance-rewrite"] = rewrite },
        languages = new[] { new { languageCode = "en-us", isActive = true, pimEnabled = true }, new { languageCode = "fr-ca", isActive = true, pimEnabled = true } },
        assets = new[] { new { id = AssetId, name = "boot", assetType = "image", altText = "A boot", urlLarge = "/img/boot.jpg", translations = new Dictionary<string, string> { ["fr-ca"] = "Une botte" } } },
        websites = new[] { new { id = PimWebsiteId, name = "Main", iscWebsiteId = WebsiteId } },
        properties = new object[]
        {
            new { id = Guid.NewGuid(), name = "ShortDescription", isExternallyManaged = true, mappings = new[] { new { mappedToIscField = "ShortDescription" } } },
            new { id = Guid.NewGuid(), name = "WarrantyYears", isExternallyManaged = true, mappings = new[] { new { mappedToIscField = "WarrantyYears" } } },
            new { id = Guid.NewGuid(), name = "InternalNote", isExternallyManaged = true, mappings = new[] { new { mappedToIscField = "InternalNote" } } },
            new { id = Guid.NewGuid(), name = "Color", mappings = new[] { new { mappedToIscField = "_Attribute" } }, values = new[] { new { id = Guid.NewGuid(), value = "Red", displaySequence = 1 }, new { id = Guid.NewGuid(), value = "Blue", displaySequence = 2 } } },
        },
        taxonomies = new[] { new { id = "e0000000-0000-4000-8000-000000000001", name = "Catalogue", websiteIds = new[] { PimWebsiteId } } },
        categories = categories ? new[] { new { id = CategoryId, taxonomyId = taxonomy ? "e0000000-0000-4000-8000-000000000001" : Guid.Empty.ToString(), name = "Outdoor", urlSegment = "outdoor" } } : [],
        products = new object[]
        {
            new { id = Guid.NewGuid(), productNumber = "P-100", productTitle = "Trail Boot", status = "APPROVED", categoryIds = categories ? new[] { CategoryId } : [], values = new { ShortDescription = "Boot", WarrantyYears = "1", InternalNote = "secret" }, assets = new[] { new { assetId = AssetId, sortOrder = 1 } }, translations = new Dictionary<string, object> { ["fr-ca"] = new { ShortDescription = "Botte" } } },
            new { id = Guid.NewGuid(), productNumber = "P-200", productTitle = "Tent", status = "DRAFT", categoryIds = Array.Empty<string>(), values = new { ShortDescription = "Tent", WarrantyYears = "1", InternalNote = "" } },
        },
        categoryTreeAudits = categories ? new[] { new { createdOn = "2024-05-01T10:05:00+00:00", categoryId = CategoryId } } : [],
    };

    /// <summary>A PIM connection that never opens, so each call runs into the client's timeout while no cancellation is requested.</summary>
    private sealed class UnansweredConnection : HttpConnectionHandler
    {
        /// <summary>
        /// The connect callback waits until its token is cancelled, so no connection opens and the
        /// 1 second Timeout cancels each request; a new client is built for each call.
        /// </summary>
        internal override HttpClient GetHttpClient(IEndpointRequest syncEndpoint) => new(new SocketsHttpHandler { ConnectCallback = async (_, token) => { await Task.Delay(Timeout.Infinite, token); return null!; } })
        {
            BaseAddress = syncEndpoint.EndpointBase,
            Timeout = TimeSpan.FromSeconds(1),
        };
    }
}
