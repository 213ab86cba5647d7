/*
 * Synchronizes PIM categories into the store's Category rows, along with each category's
 * description content, attribute-type links and translation rows. ProcessCategories first maps
 * store website IDs to PIM taxonomy IDs by matching website names. It then runs the steps in a
 * fixed order. SyncAndCreateNewCategories matches or creates one store category per website and
 * PIM category and returns the ID map that the update, property and translation steps read.
 * HandleCategoryUpdates copies fields and returns the content manager map used by the content
 * step. Most changes stay tracked in the unit of work until the final save, but some steps save or
 * run SQL deletes earlier, and every delete is skipped when DisableDataDeletes is set.
 */
using System.Diagnostics;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Repositories.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;

internal static class ProcessCategoriesHandler
{
    /// <summary>
    /// Maps a store translation name to the PIM translation name it is read from, ignoring case: a
    /// store "ShortDescription" row takes the PIM "Name" value.
    /// </summary>
    private static readonly IDictionary<string, string> correctedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "ShortDescription", "Name" }
    };

    /// <summary>
    /// Reverse of correctedNames, used when PIM translations are written as new rows, so a PIM
    /// "Name" is stored under "ShortDescription".
    /// </summary>
    private static readonly IDictionary<string, string> inverseCorrectedNames = correctedNames.ToDictionary(o => o.Value, o => o.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive hash of "ImageAltText", computed once; HandleCategoryTranslations compares
    /// each row name's hash against it to find image alt text rows.
    /// </summary>
    private static readonly int ImageTranslationHashCode = "ImageAltText".GetHashCodeForString(StringComparison.OrdinalIgnoreCase);

    internal static async Task ProcessCategories(DataContext context, UnitOfWorkHelper unitOfWorkHelper, IDataAccess dataAccess)
    {
        // With an empty PIM category feed nothing is read, written or deleted, so existing store
        // categories stay as they are.
        if (context.PimAllCategories.Entities.Count == 0)
        {
            return;
        }

        var stopWatch = Stopwatch.StartNew();
        context.Logger.Info("Start Category sync");

        var commerceWebsiteToPimTaxonomyMap = new Dictionary<Guid, Guid>();

        // Store website IDs keyed by website name; taxonomy websites are matched by name alone.
        var webSiteDictionary = await unitOfWorkHelper.GetWebsites(context.CancellationToken);
        {
            foreach (var (taxonomyPimId, taxonomy) in context.PimAllCategories.Context.Taxonomies)
            {
                // A taxonomy without websites adds nothing to the map, so its categories later
                // fail the websiteIdMap taxonomy check in SyncAndCreateNewCategories.
                if (taxonomy.Websites.Count == 0)
                {
                    continue;
                }

                foreach (var website in taxonomy.Websites)
                {
                    if (webSiteDictionary.TryGetValue(website.Name, out var commerceWebsiteId))
                    {
                        // A website listed under several taxonomies keeps the last taxonomy
                        // visited, and website names with no store website are dropped.
                        commerceWebsiteToPimTaxonomyMap[commerceWebsiteId] = taxonomyPimId;
                    }
                }
            }
        }
        var websiteIdMap = new IdMap(commerceWebsiteToPimTaxonomyMap, IdMappingType.NotSet);

        // Runs before the steps below, which read PimFilteredCategories rather than
        // PimAllCategories.
        context.PrepareFilteredCategories(websiteIdMap);

        // Returns the map between (website ID, PIM category ID) and store category ID, which is
        // also stored on the context.
        var categoryIdMap = await SyncAndCreateNewCategories(context, unitOfWorkHelper, dataAccess, websiteIdMap, webSiteDictionary);
        // Must follow the previous step, because it loads categories by the map's store IDs,
        // including categories created there.
        var contentManagersToPimIds = HandleCategoryUpdates(context, unitOfWorkHelper, categoryIdMap);
        await HandleCategoryContentManagerUpdates(context, unitOfWorkHelper, contentManagersToPimIds);
        HandleCategoryPropertiesUpdates(context, unitOfWorkHelper, categoryIdMap, websiteIdMap);
        await HandleCategoryTranslations(context, unitOfWorkHelper, categoryIdMap, websiteIdMap);
        // Commits the updates and inserts that the steps above left tracked in the unit of work.
        await unitOfWorkHelper.UnitOfWork.SaveAsync(context.CancellationToken);

        context.Logger.Info($"End Category sync, {stopWatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Returns the non-empty alt text of the category's image asset for a language code, or null
    /// when there is no image, the asset or language translation is missing, or the text is empty.
    /// </summary>
    private static string? GetAssetTranslationForCategory(CategoryProto pimCategory, DataContext context, string languageCode)
    {
        // When ImageSmallId is set, ImageLargeId is never consulted, even if the small asset is
        // absent from Assets.
        var assetId = pimCategory.ImageSmallId ?? pimCategory.ImageLargeId;
        if (assetId == null)
        {
            return default;
        }

        if (context.PimAllCategories.Context.Assets.TryGetValue(assetId.Value, out var asset) &&
            asset.Translations.TryGetValue(languageCode, out var assetTranslation) &&
            assetTranslation.AltText is { Length: > 0 })
        {
            return assetTranslation.AltText;
        }

        return default;
    }

    /// <summary>
    /// Example: "shortdescription" returns "Name"; any name not in correctedNames is returned
    /// unchanged.
    /// </summary>
    private static string GetCorrectedTranslationName(string commerceName)
    {
        if (!correctedNames.TryGetValue(commerceName, out var pimName))
        {
            return commerceName;
        }

        return pimName;
    }

    /// <summary>
    /// Example: "Name" returns "ShortDescription"; other names pass through unchanged.
    /// </summary>
    private static string GetInverseCorrectedTranslationName(string pimName)
    {
        if (!inverseCorrectedNames.TryGetValue(pimName, out var commerceName))
        {
            return pimName;
        }

        return commerceName;
    }

    /// <summary>
    /// Brings each category's description content in line with the PIM description for each store
    /// language. Existing latest revisions are left alone when they are equal, marked for deletion
    /// when the new text is empty, or given a new revision otherwise. A second pass creates content
    /// for category and language pairs that had no revision, and the marked rows are then removed
    /// with SQL.
    /// </summary>
    private static async Task HandleCategoryContentManagerUpdates(DataContext context, UnitOfWorkHelper helper, IdMap contentManagersToPimIds)
    {
        var commerceLanguages = await helper.GetCommerceLanguages(context.CancellationToken);
        // Inverts the store language map from language code to (language ID, …) into language ID
        // to code.
        var languagesIdCollection = commerceLanguages.ToDictionary(o => o.Value.Item1, o => o.Key);

        var defaultPersonaId = helper.UnitOfWork.GetTypedRepository<IPersonaRepository>().GetCachedDefault().Id;

        var contentRepository = helper.UnitOfWork.GetRepository<Content>();
        // Only content for the content managers that are keys of the map returned by
        // HandleCategoryUpdates is loaded.
        var contentsToUpdate = ContentManagerHelper.GetContentLatestRevisionsFor(
            contentRepository,
            helper,
            contentManagersToPimIds.AsTableFilter(IdMapTableFilterConversion.Keys));

        // Holds every pair seen in an existing revision, including pairs marked for deletion, so
        // the second loop never recreates content for them.
        var contentManagersTouched = new HashSet<(Guid PimCategoryId, Guid LanguageId)>(IdWithComplexKeyComparer.Default);
        var contentToDelete = new TableValueParameterFilter<Guid>();

        foreach (var latestRevision in contentsToUpdate)
        {
            if (!contentManagersToPimIds.TryGetValue(latestRevision.ContentManagerId, out var pimLookup, out var _))
            {
                continue;
            }

            if (!context.PimFilteredCategories.TryGetValue(pimLookup, out var category))
            {
                continue;
            }

            // A revision in a language the store doesn't list falls back to the category's default
            // description.
            if (!languagesIdCollection.TryGetValue(latestRevision.LanguageId, out var languageCode))
            {
                languageCode = null;
            }

            // A matching translation always wins, even with an empty description, which leads to
            // deletion below instead of falling back to the default text.
            var sourceDescription = category.Description;
            if (languageCode is { Length: > 0 } &&
                category.Translations.TryGetValue(languageCode, out var translation))
            {
                sourceDescription = translation.Description;
            }

            contentManagersTouched.Add((pimLookup, latestRevision.LanguageId));

            var contentEvaluation = ContentManagerHelper.EvaluateAgainst(latestRevision, sourceDescription);

            // a match means there is no need to do any updates
            if (!contentEvaluation.HasFlag(ContentEvaluationResult.NewEmpty) &&
                !contentEvaluation.HasFlag(ContentEvaluationResult.BothEmpty) &&
                contentEvaluation.HasFlag(ContentEvaluationResult.Equal))
            {
                continue;
            }

            // Nothing we can do so make it for deletion.
            if (contentEvaluation.HasFlag(ContentEvaluationResult.NewEmpty) ||
                contentEvaluation.HasFlag(ContentEvaluationResult.BothEmpty))
            {
                // The latest revision's ID is collected. The DELETE below removes every row of
                // its content manager and language pair, and no other pair.
                contentToDelete.Add(latestRevision.Id);
                continue;
            }

            // Texts differ and the new one is not empty: a new revision is added from the latest
            // revision number, and older revisions stay.
            ContentManagerHelper.CreateContentRevision(
                contentRepository,
                latestRevision.LanguageId,
                defaultPersonaId,
                latestRevision.ContentManagerId,
                sourceDescription,
                latestRevision.Revision);
        }

        // Creates first content for pairs with no revision, skipping empty descriptions.
        foreach (var (pimCategoryId, eachCategory) in context.PimFilteredCategories)
        {
            foreach (var (language, (languageId, _)) in commerceLanguages)
            {
                if (contentManagersTouched.Contains((pimCategoryId, languageId)))
                {
                    continue;
                }

                if (!languagesIdCollection.TryGetValue(languageId, out var languageCode))
                {
                    continue;
                }

                var sourceDescription = eachCategory.Description;
                if (languageCode is { Length: > 0 } &&
                    eachCategory.Translations.TryGetValue(languageCode, out var translation))
                {
                    sourceDescription = translation.Description;
                }

                if (sourceDescription is not { Length: > 0 })
                {
                    continue;
                }

                // Here the map is queried with a PIM category ID to get a content manager ID, the
                // opposite direction from the lookup in the first loop; a category with no content
                // manager only logs a warning.
                if (!contentManagersToPimIds.TryGetValue(pimCategoryId, out var contentManagerId, out var _))
                {
                    context.Logger.Warning($"Unable to determine content manager ID for PIM category {pimCategoryId} and language {languageCode}");
                    continue;
                }

                ContentManagerHelper.CreateContentRevision(
                    contentRepository,
                    languageId,
                    defaultPersonaId,
                    contentManagerId,
                    sourceDescription);
            }
        }

        // Don't delete anything unless all the data is good/we have some invalid data to get rid of
        if (contentToDelete.Count == 0 || context.RefreshJobParameters.DisableDataDeletes)
        {
            return;
        }

        // Runs at once as an SQL command, outside the tracked changes that the final SaveAsync
        // commits.
        var deleteCommand = helper.CreateSqlCommandFromUnitOfWork(
            $"DELETE c FROM {UnitOfWorkHelper.GetTableNameForEntity<Content>()} c INNER JOIN {UnitOfWorkHelper.GetTableNameForEntity<Content>()} marked ON marked.{nameof(Content.ContentManagerId)} = c.{nameof(Content.ContentManagerId)} AND marked.{nameof(Content.LanguageId)} = c.{nameof(Content.LanguageId)} WHERE marked.{nameof(Content.Id)} IN (SELECT id from @idList)");
        deleteCommand.Parameters.Add(contentToDelete.AsSqlParameter("idList"));
        var totalDeleted = deleteCommand.ExecuteNonQuery();

        context.Logger.Info($"Deleted {totalDeleted} non default language contents");
    }

    /// <summary>
    /// Syncs CategoryAttributeType links between each mapped store category and its PIM category's
    /// properties. Existing links are reactivated and re-sorted, or collected for deletion when the
    /// property is gone. Missing links are inserted once per website copy of the category. Throws
    /// InvalidDataException when the context holds no attribute type map, so attribute types must
    /// be synced before this runs.
    /// </summary>
    private static void HandleCategoryPropertiesUpdates(DataContext context, UnitOfWorkHelper helper, IdMap categoryIdMap, IdMap websiteIdMap)
    {
        if (!context.TryGetIdMap(IdMappingType.AttributeType, out var attributeTypeMap) || attributeTypeMap == null)
        {
            throw new InvalidDataException("Cannot find attribute types in given context");
        }

        var categoryAttributeRepository = helper.UnitOfWork.GetRepository<CategoryAttributeType>();
        // Loads only links whose CategoryId is one of the map's store category IDs.
        var categoryAttributeTypes = helper.GetDataWithoutRelationships(categoryAttributeRepository.GetTable(), categoryIdMap.AsTableFilter(IdMapTableFilterConversion.Values), nameof(CategoryAttributeType.CategoryId));
        var addedRelationships = new HashSet<(Guid CommerceCategoryId, Guid PimPropertyId)>();
        var toDelete = new TableValueParameterFilter<Guid>();

        foreach (var categoryAttributeType in categoryAttributeTypes)
        {
            if (!categoryIdMap.TryGetValue(categoryAttributeType.CategoryId, out var pimLookup, out var _))
            {
                continue;
            }

            // Links of categories outside the filtered set are neither updated nor deleted.
            if (!context.PimFilteredCategories.TryGetValue(pimLookup, out var proto))
            {
                continue;
            }

            // A link is deleted when its attribute type has no PIM property mapping, or when the
            // PIM category no longer has that property.
            if (!attributeTypeMap.TryGetValue(categoryAttributeType.AttributeTypeId, out var pimPropertyId, out var _) ||
                !proto.PropertiesByPropertyId.TryGetValue(pimPropertyId, out var categoryProperty))
            {
                toDelete.Add(categoryAttributeType.Id);
                continue;
            }

            // Keyed by store category ID, so each website's copy of a category keeps its own
            // link.
            addedRelationships.Add((categoryAttributeType.CategoryId, pimPropertyId));
            categoryAttributeType.IsActive = true;
            categoryAttributeType.SortOrder = categoryProperty.SortOrder;
        }

        foreach (var eachCategory in context.PimFilteredCategories.Values)
        {
            foreach (var categoryProperty in eachCategory.Properties)
            {
                // Each website holds its own store category for the same PIM category, so a
                // property is linked once per website.
                foreach (var (websiteId, taxonomyId) in websiteIdMap)
                {
                    // Use websiteId + taxonomyId since it is the same.
                    // While the attribute/property are not tied to a website ID.
                    // the checks below (since we map category ID not website ID)
                    // must also be scoped to a website ID.
                    // Originally Connector just had a single website
                    // Adding the website ID is not needed for the category ID, but needed for the lookups
                    if (!categoryIdMap.TryGetValue((websiteId, eachCategory.Id), out var commerceCategoryId, out _))
                    {
                        continue;
                    }

                    if (addedRelationships.Contains((commerceCategoryId, categoryProperty.PropertyId)))
                    {
                        continue;
                    }

                    // A PIM property with no mapped attribute type gets no link.
                    if (!attributeTypeMap.TryGetValue(categoryProperty.PropertyId, out var attributeTypeId, out _))
                    {
                        continue;
                    }

                    var attributeType = helper.CreateEntity<CategoryAttributeType>();
                    attributeType.CategoryId = commerceCategoryId;
                    attributeType.AttributeTypeId = attributeTypeId;
                    attributeType.IsActive = true;
                    attributeType.SortOrder = categoryProperty.SortOrder;
                    categoryAttributeRepository.Insert(attributeType);

                    // Stops a second insert when the same property appears twice in Properties.
                    addedRelationships.Add((commerceCategoryId, categoryProperty.PropertyId));
                }
            }
        }

        // Don't delete anything unless all the data is good
        if (context.RefreshJobParameters.DisableDataDeletes)
        {
            return;
        }

        // Called even when toDelete is empty; only a positive count is logged.
        var deletedCount = helper.DeleteEntities<CategoryAttributeType>(toDelete);
        if (deletedCount > 0)
        {
            context.Logger.Info($"Deleted {deletedCount} category attributes.");
        }
    }

    /// <summary>
    /// Keeps the TranslationProperty rows whose ParentTable is the Category table in line with the
    /// PIM. Existing rows are refreshed from PIM values, or deleted when their store category, PIM
    /// category, language or value is missing. Each filtered category then gets new rows for image
    /// alt text and for every non-empty PIM translation value without a row. Rows are keyed by
    /// store category ID, language ID and name.
    /// </summary>
    private static async Task HandleCategoryTranslations(
        DataContext context,
        UnitOfWorkHelper helper,
        IdMap categoryIdMap,
        IdMap websiteIdMap)
    {
        var commerceLanguages = await helper.GetCommerceLanguages(context.CancellationToken);
        var commerceLanguageIdMap = commerceLanguages.ToDictionary(o => o.Value.Item1, o => o.Key);

        var translationPropertyRepository = helper.UnitOfWork.GetRepository<TranslationProperty>();
        var deleteTranslations = new TableValueParameterFilter<Guid>();
        var translationParentTable = UnitOfWorkHelper.GetTableNameForEntity<Category>();
        // Every category translation row is scanned, not only rows of mapped categories, so rows
        // of unmapped categories are deleted.
        var translationPropertyQueryable = translationPropertyRepository.GetTable()
            .Where(o => o.ParentTable == translationParentTable);

        // Keys of the rows kept in the first loop; the insert loop skips any key found here.
        var existingTranslations = new HashSet<(Guid Id, Guid LanguageId, string Name)>(IdWithParentIdWithStringComplexKeyComparer.Default);
        // Reused across iterations; each branch assigns it before reading it.
        var translatedValue = string.Empty;

        foreach (var translation in translationPropertyQueryable)
        {
            var languageId = translation.LanguageId;
            var parentId = translation.ParentId;

            if (!categoryIdMap.TryGetValue(parentId, out var pimParentId, out _))
            {
                deleteTranslations.Add(translation.Id);
                continue;
            }

            // Unlike attribute links, translations of categories outside the filtered set are
            // deleted.
            if (!context.PimFilteredCategories.TryGetValue(pimParentId, out var pimProtoCategory))
            {
                deleteTranslations.Add(translation.Id);
                continue;
            }

            if (!commerceLanguageIdMap.TryGetValue(languageId, out var languageCode))
            {
                deleteTranslations.Add(translation.Id);
                continue;
            }

            // A row named ImageAltText in any letter case takes its value from the image asset
            // instead of the category's translations.
            var isImage = translation.Name.GetHashCodeForString(StringComparison.OrdinalIgnoreCase) == ImageTranslationHashCode;
            if (isImage)
            {
                translatedValue = GetAssetTranslationForCategory(pimProtoCategory, context, languageCode);
            }

            if (isImage)
            {
                if (translatedValue is not { Length: > 0 })
                {
                    deleteTranslations.Add(translation.Id);
                    continue;
                }
            }

            if (isImage)
            {
                // Kept image rows are recorded and skip the category translation lookup below.
                translation.TranslatedValue = translatedValue;
                existingTranslations.Add((parentId, translation.LanguageId, translation.Name));
                continue;
            }

            if (!pimProtoCategory.Translations.TryGetValue(languageCode, out var translations))
            {
                deleteTranslations.Add(translation.Id);
                continue;
            }

            // The store name is corrected first, so a "ShortDescription" row reads the PIM "Name"
            // value.
            translatedValue = translations.GetTranslationValueFor(GetCorrectedTranslationName(translation.Name));
            if (translatedValue is not { Length: > 0 })
            {
                deleteTranslations.Add(translation.Id);
                continue;
            }

            translation.TranslatedValue = translatedValue;
            existingTranslations.Add((parentId, translation.LanguageId, translation.Name));
        }

        // Add new translations
        foreach (var (pimCategoryId, pimCategory) in context.PimFilteredCategories)
        {
            // There's no reason to filter by website ID here because we're iterating through website IDs. Each entry in websiteIdMap is W+C
            foreach (var (websiteId, taxonomyId) in websiteIdMap)
            {
                // categoryIdMap is keyed by (website ID, PIM category ID), so each website copy
                // gets its own rows.
                var lookupIds = (websiteId, pimCategory.Id);

                if (!categoryIdMap.TryGetValue(lookupIds, out var commerceParentId, out _))
                {
                    continue;
                }

                // Images AND Properties need to be saved
                var imageId = pimCategory.ImageSmallId ?? pimCategory.ImageLargeId;
                if (imageId != null &&
                    context.PimAllCategories.Context.Assets.TryGetValue(imageId.Value, out var asset))
                {
                    // Languages come from the asset's translations; codes the store doesn't know
                    // are skipped.
                    foreach (var (languageCode, assetTranslation) in asset.Translations)
                    {
                        if (!commerceLanguages.TryGetValue(languageCode, out var languageSet) ||
                            existingTranslations.Contains((commerceParentId, languageSet.Item1, "ImageAltText")))
                        {
                            continue;
                        }

                        // Example: an asset with a French entry whose alt text is empty yields
                        // null here, so no French row is inserted.
                        var translationText = GetAssetTranslationForCategory(pimCategory, context, languageCode);
                        if (translationText is not { Length: > 0 })
                        {
                            continue;
                        }

                        var translation = helper.CreateEntity<TranslationProperty>();
                        translation.LanguageId = languageSet.Item1;
                        translation.ParentId = commerceParentId;
                        translation.ParentTable = translationParentTable;
                        translation.Name = "ImageAltText";
                        translation.TranslatedValue = translationText;
                        translationPropertyRepository.Insert(translation);
                    }
                }

                foreach (var (languageCode, languageTranslation) in pimCategory.Translations)
                {
                    if (!commerceLanguages.TryGetValue(languageCode, out var languageSet))
                    {
                        continue;
                    }

                    foreach (var (translationName, translationValue) in languageTranslation.AsDictionary())
                    {
                        // The name is inverted before the existence check, so a PIM "Name" matches
                        // an existing "ShortDescription" row.
                        var name = GetInverseCorrectedTranslationName(translationName);

                        if (translationValue is not { Length: > 0 })
                        {
                            continue;
                        }

                        // Inserted rows are not added to existingTranslations; rows inserted for
                        // different websites never collide because their store category IDs
                        // differ.
                        if (existingTranslations.Contains((commerceParentId, languageSet.Item1, name)))
                        {
                            continue;
                        }

                        var translationProperty = helper.CreateEntity<TranslationProperty>();
                        translationProperty.LanguageId = languageSet.Item1;
                        translationProperty.ParentId = commerceParentId;
                        translationProperty.ParentTable = translationParentTable;
                        translationProperty.Name = name;
                        translationProperty.TranslatedValue = translationValue;
                        translationPropertyRepository.Insert(translationProperty);
                    }
                }
            }
        }

        // Don't delete anything unless all the data is good
        if (deleteTranslations.Count == 0 || context.RefreshJobParameters.DisableDataDeletes)
        {
            return;
        }

        var deletedCount = helper.DeleteEntities<TranslationProperty>(deleteTranslations);
        context.Logger.Info($"Deleted {deletedCount} category translations.");
        // Saves only on this delete path; otherwise inserts and updates wait for the final save in
        // ProcessCategories.
        await helper.UnitOfWork.SaveAsync(context.CancellationToken);
    }

    /// <summary>
    /// Copies PIM fields onto each store category in idMap and returns a map from each category's
    /// ContentManagerId to its PIM category ID for the content step.
    /// </summary>
    private static IdMap HandleCategoryUpdates(DataContext context, UnitOfWorkHelper helper, IdMap idMap)
    {
        var contentManagersToPimIds = new Dictionary<Guid, Guid>(context.PimAllCategories.Entities.Count);

        var categoryRepository = helper.UnitOfWork.GetRepository<Category>();
        // Loads the store categories whose IDs are values of idMap.
        var categories = helper.GetDataWithoutRelationships(categoryRepository.GetTable(), idMap.AsTableFilter(IdMapTableFilterConversion.Values));

        var assets = context.PimAllCategories.Context.Assets;
        foreach (var category in categories)
        {
            // Queried with (website ID, store category ID) to get the PIM ID, the reverse of the
            // lookups made with PIM IDs elsewhere.
            if (!idMap.TryGetValue((category.WebsiteId, category.Id), out var pimId, out var _))
            {
                continue;
            }

            // Reads PimAllCategories, not the filtered set.
            if (!context.PimAllCategories.Entities.TryGetValue(pimId, out var proto))
            {
                continue;
            }

            // Find parent
            var parentId = category.ParentId ?? Guid.Empty;
            // Example: if PIM parent P maps to store category S in the same website, ParentId
            // becomes S; with no PIM parent, or an unmapped one, the store parent is kept.
            if (proto.ParentId is Guid pimParentId &&
                idMap.TryGetValue((category.WebsiteId, pimParentId), out var commerceParentId, out _))
            {
                parentId = commerceParentId;
            }

            // Guid.Empty stands for "no parent" and is stored as null.
            category.ParentId = parentId == Guid.Empty
                ? null
                : parentId;
            category.Name = proto.Name;
            // ShortDescription is overwritten with the PIM name too.
            category.ShortDescription = proto.Name;
            // Example: a blank PIM UrlSegment makes the store segment proto.Name run through
            // ToFriendlyUrl; this replaces the raw name set when a category is created.
            category.UrlSegment = string.IsNullOrWhiteSpace(proto.UrlSegment)
                ? proto.Name.ToFriendlyUrl()
                : proto.UrlSegment;
            category.SortOrder = proto.DisplaySequence;
            category.ExcludeFromRecommendations = proto.ExcludedFromDynamicRecommendations;
            category.MetaDescription = proto.MetaDescription;
            category.MetaKeywords = proto.MetaKeywords;
            category.OpenGraphTitle = proto.OpenGraphTitle;
            category.OpenGraphUrl = proto.OpenGraphUrl;
            category.PageTitle = proto.PageTitle;

            // Dates are overwritten only when the PIM supplies them; a date missing in the PIM
            // leaves the stored value.
            if (proto.ActivateOn is { } activateOn)
            {
                category.ActivateOn = activateOn;
            }

            if (proto.DeactivateOn is { } deactivateOn)
            {
                category.DeactivateOn = deactivateOn;
            }

            if (category.ContentManagerId is { } categoryContentManagerId)
            {
                // Each website copy adds its own content manager ID, all pointing at the same PIM
                // ID; a repeated manager ID keeps the last category seen.
                contentManagersToPimIds[categoryContentManagerId] = proto.Id;
            }

            if (proto.ImageLargeId is { } largeId && assets.TryGetValue(largeId, out var largeImage))
            {
                category.LargeImagePath = largeImage.UrlLarge;
                category.ImageAltText = largeImage.AltText;
            }

            // Applied after the large image, so when both assets exist ImageAltText ends up as the
            // small image's alt text.
            if (proto.ImageSmallId is { } smallId && assets.TryGetValue(smallId, out var smallImage))
            {
                category.SmallImagePath = smallImage.UrlSmall;
                category.ImageAltText = smallImage.AltText;
            }
        }

        return new IdMap(contentManagersToPimIds, IdMappingType.NotSet);
    }

    /// <summary>
    /// Resolves one store category for each website and PIM category pair, working down the PIM
    /// tree one level per pass. It matches by stored ID mapping, then by PimCategoryId, then by
    /// website, store parent and name, and creates the category only when all of these fail. New
    /// mappings are saved and the map is set on the context. Unless deletes are disabled, store
    /// categories of PIM categories that are gone or belong to no mapped taxonomy are deleted.
    /// </summary>
    private static async Task<IdMap> SyncAndCreateNewCategories(
        DataContext context,
        UnitOfWorkHelper unitOfWorkHelper,
        IDataAccess dataAccess,
        IdMap websiteIdMap,
        IReadOnlyDictionary<string, Guid> commerceWebsites)
    {
        var unitOfWork = unitOfWorkHelper.UnitOfWork;

        // Existing mappings are keyed by (website ID, PIM ID) and hold the store category ID.
        var existingMappings = await dataAccess.GetExistingSyncedItems(
            IdMappingType.Category,
            default,
            context.CancellationToken);

        // populate the ancestors within proto
        context.PimAllCategories.Entities.PopulateAncestors(
            o => o.ParentId,
            (o, p, u) =>
            {
                // Parent is set only when the ancestor reported is the direct parent.
                if (o.ParentId == p)
                {
                    o.Parent = u;
                }

                // Every ancestor ID is inserted at the front, so Ancestors.Count is the category's
                // depth, which sets the pass count below.
                o.Ancestors.Insert(0, p);
            });

        var categories = await unitOfWorkHelper.GetCategories(context.CancellationToken);
        // Keyed by website and PimCategoryId, or the store ID when that is null; ToDictionary
        // throws if two categories share a key.
        var commerceCategoriesByPimId = categories.Values
            .ToDictionary(o => (o.WebsiteId, o.PimCategoryId ?? o.Id));
        // Keyed by website, store parent ID (empty for roots) and name, so an unmapped PIM
        // category can adopt a same-named store category instead of creating a duplicate.
        var commerceCategoriesByPimIdAndName = categories.Values
            .ToDictionary(o => (o.WebsiteId, o.ParentId ?? Guid.Empty, o.Name), IdWithParentIdWithStringComplexKeyComparer.Default);

        // setup parent-child relationship based on ancestors in correct order to prevent duplicate versions being created
        // 1. We match based on external keys first. We save the matched categories for updating
        // 2. We assume any categories which have not been matched are brand new for this taxonomy
        // 3. We iteratively create a tree based on the ancestor tree
        var mappingCollection = new Dictionary<(Guid WebsiteId, Guid PimCategoryId), Guid>((int)context.PimAllCategories.Total);

        // We expect to have sub categories which rely on other parent categories.
        // The PIM has already sent all the categories. So we shouldn't need to loop more than once.
        var currentIteration = new Dictionary<(Guid WebsiteId, Guid PimCategoryId), (CategoryProto, Category)>();
        // Holds the categories resolved in the current pass. Its keys are website and source IDs,
        // copied into currentIteration as the parent set for the next level.
        var nextIteration = new Dictionary<(Guid WebsiteId, Guid PimCategoryId), (CategoryProto, Category)>();

        // parent-child check loop... since for each iteration we need the parent created. we go down the tree level by level
        var levelSearch = 0;
        // Starts at 1 and rises to the deepest ancestor count. Example: roots with one level of
        // children run passes 0 and 1, and a grandchild with two ancestors adds pass 2.
        var biggestSearchCount = 1;
        // PIM IDs whose taxonomy has no website; their store categories are marked for deletion
        // further down.
        var invalidPimIds = new TableValueParameterFilter<Guid>();

        var categoryRepository = unitOfWork.GetRepository<Category>();

        // Categories created in this run, keyed like commerceCategoriesByPimIdAndName, so a later
        // PIM category with the same website, parent and name reuses one instead of inserting
        // another.
        var newlyAdded = new Dictionary<(Guid WebsiteId, Guid ParentId, string Name), Category>((int)context.PimAllCategories.Total, IdWithParentIdWithStringComplexKeyComparer.Default);
        // Runs passes levelSearch = 0 through biggestSearchCount, inclusive.
        while (levelSearch <= biggestSearchCount)
        {
            nextIteration.Clear();
            foreach (var kvp in context.PimAllCategories.Entities)
            {
                var id = kvp.Key;
                var proto = kvp.Value;

                if (proto.Ancestors.Count > biggestSearchCount)
                {
                    biggestSearchCount = proto.Ancestors.Count;
                }

                // A category whose taxonomy is not in websiteIdMap is never matched or created.
                if (!websiteIdMap.ContainsKey(proto.TaxonomyId))
                {
                    // tag it for removal so that we do not recreate it
                    invalidPimIds.Add(id);
                    continue;
                }

                foreach (var (websiteId, taxonomyId) in websiteIdMap)
                {
                    var hashId = (websiteId, id);

                    // A stored mapping wins first, but only while its store category still exists.
                    if (existingMappings.TryGetValue(hashId, out var commerceIdFromMap) &&
                        categories.TryGetValue(commerceIdFromMap, out var commerceCategory))
                    {
                        nextIteration[hashId] = (proto, commerceCategory);

                        mappingCollection[hashId] = commerceIdFromMap;
                        continue;
                    }

                    // Otherwise a store category that carries this PimCategoryId for the website
                    // is used.
                    if (commerceCategoriesByPimId.TryGetValue(hashId, out var commerceCategoryAlreadyTracked))
                    {
                        nextIteration[hashId] = (proto, commerceCategoryAlreadyTracked);

                        mappingCollection[hashId] = commerceCategoryAlreadyTracked.Id;
                        continue;
                    }

                    // we already started tracking this entity during a previous iteration
                    if (mappingCollection.ContainsKey(hashId))
                    {
                        // Categories matched by name or created in an earlier pass are skipped, so
                        // each pair is created at most once.
                        continue;
                    }

                    // Logic was originally only set to one website.
                    // Since taxonomies are +1:1 with websites, we shouldn't have a scenario
                    // where a category from Taxonomy C is pushed to website W1, W2, W3.
                    if (proto.TaxonomyId != taxonomyId)
                    {
                        // New categories are only made in the website whose taxonomy owns the
                        // category, while the existing matches above apply to any mapped website.
                        continue;
                    }

                    // A category is resolved only when it is a root in pass 0 (currentIteration
                    // still empty), or its parent was resolved for this website in the previous
                    // pass or is a pre-existing match; otherwise it waits for a later pass.
                    var ourParentId = proto.ParentId ?? Guid.Empty;

                    // did not find a parentId for newly added record... needs to be skipped over
                    // check that the ParentId is in the proto received... if not we can only assume this is being done out of order
                    if ((currentIteration.Count == 0 && ourParentId == Guid.Empty) || currentIteration.ContainsKey((websiteId, ourParentId)))
                    {
                        // currentIteration is keyed by website and source ID. This swaps the source
                        // parent ID for this website's store parent ID before the name lookup.
                        if (currentIteration.TryGetValue((websiteId, ourParentId), out var parentProto))
                        {
                            ourParentId = parentProto.Item2.Id;
                        }

                        // ourParentId now holds the store parent ID, matching the keys of the name
                        // lookups.
                        var lookupKey = (websiteId, ourParentId, proto.Name);

                        // By setting the ID to non-null, we don't need to query against proto IDs
                        // But through passing the first set of conditions,
                        // We know the accountId key hasn't been used (that would have been ID).
                        if (commerceCategoriesByPimIdAndName.TryGetValue(lookupKey, out var newItem) ||
                            newlyAdded.TryGetValue(lookupKey, out newItem))
                        {
                            nextIteration[hashId] = (proto, newItem);
                            mappingCollection[hashId] = newItem.Id;
                            continue;
                        }

                        // Commerce only supports one level of categories being in a taxonomy
                        // So we continue to assume that the root is not moved
                        newItem = unitOfWorkHelper.CreateEntity<Category>();
                        // Name, ShortDescription and the raw name as UrlSegment are set here;
                        // HandleCategoryUpdates later overwrites the other fields and the URL
                        // segment.
                        newItem.ShortDescription = proto.Name;
                        newItem.Name = proto.Name;
                        newItem.UrlSegment = proto.Name;
                        newItem.ParentId = ourParentId == Guid.Empty
                            ? null
                            : ourParentId;
                        newItem.WebsiteId = websiteId;
                        newlyAdded[lookupKey] = newItem;

                        categoryRepository.Insert(newItem);

                        nextIteration[hashId] = (proto, newItem);
                        // The new ID goes into the mapping before any save.
                        mappingCollection[hashId] = newItem.Id;
                    }
                }
            }

            levelSearch++;

            // The next pass sees the pre-existing matches, which are re-added every pass, plus
            // only the categories matched by name or created in this pass.
            currentIteration.Clear();
            foreach (var kvp in nextIteration)
            {
                currentIteration[kvp.Key] = kvp.Value;
            }
        }

        var newMappings = new IdMappingCollection
        {
            CollectionMappingType = IdMappingType.Category
        };

        var categoriesToDelete = new TableValueParameterFilter<Guid>();

        // Only pairs without a stored mapping are written as new mappings.
        foreach (var (key, value) in mappingCollection)
        {
            if (existingMappings.ContainsKey(key))
            {
                continue;
            }

            newMappings.Add(new IdMapping
            {
                ComplexId = key.WebsiteId,
                PimId = key.PimCategoryId,
                CommerceId = value
            });
        }

        if (newlyAdded.Count > 0)
        {
            // New categories are saved before the mappings that point at them are stored.
            await unitOfWork.SaveAsync(context.CancellationToken);
        }

        // Make categories for deleting for any PIM items that don't exist in our websites.
        // There is going to be a commerce record if we have scenario
        // We worry about the other categories as well in case anything from the upper part doesn't fire
        // Prominant scenario that this caught: Setting the taxonomy used on a website when there are no instructions in YAML (all categories_tree_node missing)
        foreach (var pimId in invalidPimIds)
        {
            // Checked against every store website, not only mapped ones, so copies in websites
            // that lost their taxonomy are found too.
            foreach (var (commerceName, websiteId) in commerceWebsites)
            {
                var hashId = (websiteId, pimId);
                if (existingMappings.TryGetValue(hashId, out var commerceId))
                {
                    categoriesToDelete.Add(commerceId);
                    continue;
                }

                if (commerceCategoriesByPimId.TryGetValue(hashId, out var commerceCategory))
                {
                    categoriesToDelete.Add(commerceCategory.Id);
                }
            }
        }

        // store new mapping
        dataAccess.SaveIdMappings(newMappings);

        // update search data
        // the calling function is not committing any of the changes to the database yet. They are just tracked in-memory (important for later settings)
        var categoryIdMap = new IdMap(mappingCollection, IdMappingType.Category);
        // Later steps and other handlers read the category map from the context.
        context.SetIdMap(categoryIdMap);

        // Returns before any delete, dropping the category IDs collected from invalidPimIds.
        if (context.RefreshJobParameters.DisableDataDeletes)
        {
            return categoryIdMap;
        }

        // Remove any categories where the category ID mapping is not in the PIM source
        foreach (var kvp in existingMappings.Where(o => !context.PimAllCategories.Entities.ContainsKey(o.Key.PimId)))
        {
            // Mapped categories whose PIM ID is no longer in the PIM source.
            categoriesToDelete.Add(kvp.Value);
        }

        // find categories which were supposed to be deleted in the PIM but are still hanging around
        foreach (var kvp in categories.Where(o => o.Value.PimCategoryId.HasValue && !context.PimAllCategories.Entities.ContainsKey(o.Value.PimCategoryId.Value)))
        {
            // Store categories still tagged with a PimCategoryId the PIM no longer sends.
            categoriesToDelete.Add(kvp.Key);
        }

        // Deletes every collected category ID in one call; only a positive count is logged.
        var numberOfRowsDeleted = unitOfWorkHelper.DeleteCategories(categoriesToDelete);
        if (numberOfRowsDeleted > 0)
        {
            context.Logger.Info($"Deleted {numberOfRowsDeleted} categories!");
        }

        return categoryIdMap;
    }
}
