/*
 * Brings the commerce database in line with the PIM properties held in the DataContext: attribute
 * types, their values, brands and the translations of each, followed by a delete of
 * specifications. Each step syncs the PIM-to-commerce ID map for its mapping type, updates rows
 * that are already mapped, inserts entities for unmapped PIM items and saves. It then stores the
 * new ID mappings and sets the merged map on the context. Attribute types are written before their
 * values because each new value needs its type's commerce ID from the updated map. Deletes of rows
 * no longer in PIM come last in each step and are skipped when DisableDataDeletes is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;

/// <summary>
/// Static, so the only state shared between calls is the cached length limit for attribute values.
/// </summary>
internal static class ProcessPropertiesHandler {
    /// <summary>
    /// Cached limit for AttributeValue.Value, filled on the first call to
    /// GetAttributeValueMaxLength and reused afterwards.
    /// </summary>
    private static int? attributeValueMaxLength;

    /// <summary>
    /// Entry point. It returns at once when no PIM properties were loaded, so no step and none of
    /// its deletes runs on an empty feed. Attributes are handled first, then brands, then the
    /// specification delete.
    /// </summary>
    internal static async Task ProcessProperties(DataContext context, UnitOfWorkHelper unitOfWorkHelper, IDataAccess pimDbDataAccess) {
        if (context.PimProperties.Entities.Count == 0) {
            return;
        }

        var stopWatch = Stopwatch.StartNew();
        context.Logger.Info("Start properties sync");

        await ProcessAttributes(context, unitOfWorkHelper, pimDbDataAccess);
        await ProcessBrands(context, unitOfWorkHelper, pimDbDataAccess);
        DeleteSpecificationsNotPresent(context, unitOfWorkHelper);

        context.Logger.Info($"End properties sync, {stopWatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Keeps only Specification rows whose Name equals the DisplayName of a specification in the
    /// context. The others are deleted unless deletes are disabled.
    /// </summary>
    private static void DeleteSpecificationsNotPresent(DataContext context, UnitOfWorkHelper helper) {
        if (context.RefreshJobParameters.DisableDataDeletes) {
            return;
        }

        var specificationsStillPresent = new TableValueParameterFilter<string>();

        foreach (var specification in context.Specifications) {
            specificationsStillPresent.Add(specification.DisplayName);
        }

        helper.DeleteEntities<Specification, string>(specificationsStillPresent, nameof(Specification.Name), DeleteOperation.WhereDoesNotMatch);
    }

    /// <summary>
    /// Syncs attribute types, then their translations and values, then deletes types no longer in
    /// PIM. For ID syncing, PIM attributes are keyed by (Guid.Empty, name), and their values by
    /// (PIM property ID, value cut to the AttributeValue length limit).
    /// </summary>
    private static async Task ProcessAttributes(DataContext context, UnitOfWorkHelper unitOfWorkHelper, IDataAccess dbAccess) {
        if (context.Attributes.Count == 0) {
            // An empty map is still set, so the context holds an AttributeType map even when there
            // are no attributes.
            context.SetIdMap(new IdMap(new Dictionary<Guid, Guid>(), IdMappingType.AttributeType));

            return;
        }

        var pimAttributeIds = new Dictionary<(Guid Parent, string Value), Guid>(IdWithStringComplexKeyComparer.Default);
        var pimAttributeValueIds = new Dictionary<(Guid Parent, string Value), Guid>(IdWithStringComplexKeyComparer.Default);
        // Shared by all properties in this loop. GetAdjustAttributeValue throws if two values of
        // the same property are cut to the same prefix, because they would collide on one key.
        var truncated = new HashSet<(Guid ParentId, string Value)>(IdWithStringComplexKeyComparer.Default);

        foreach (var attributeEntry in context.Attributes) {
            var property = attributeEntry.Value.Property;
            // The indexer overwrites, so a later property with the same name replaces an earlier
            // one here.
            pimAttributeIds[(Guid.Empty, property.Name)] = property.Id;

            foreach (var value in property.PropertyValues) {
                var adjustedValue = GetAdjustAttributeValue(value.Value, property.Id, truncated);
                pimAttributeValueIds[(property.Id, adjustedValue)] = value.Id;
            }
        }

        IdMap attributeIdMap = await dbAccess.SyncIdsForMappingType(IdMappingType.AttributeType, context, pimAttributeIds);

        IRepository<AttributeType> commerceAttributeTypeRepository = unitOfWorkHelper.UnitOfWork.GetRepository<AttributeType>();
        // Loads only the commerce rows whose Id is in the map's table filter and refreshes their
        // fields from the PIM property and mapping. A row whose mapped PIM ID is not in
        // context.Attributes is left as it is here.
        foreach (var attributeType in unitOfWorkHelper.GetDataWithoutRelationships(commerceAttributeTypeRepository.GetTable(), attributeIdMap.AsTableFilter(), nameof(AttributeType.Id))) {
            var attributeTypeGuid = attributeType.Id;
            attributeIdMap.TryGetValue(attributeTypeGuid, out var pimAttrId, out var _);

            if (context.Attributes.TryGetValue(pimAttrId, out var attributeProtoAndMapping)) {
                SetAttributeTypeValues(attributeType, attributeProtoAndMapping.Property, attributeProtoAndMapping.Mapping);
            }
        }

        var newMappings = new IdMappingCollection { CollectionMappingType = IdMappingType.AttributeType };

        // Each PIM attribute not yet in the map gets a new AttributeType, and its new commerce ID
        // is recorded as a mapping to be stored after the save.
        foreach (var result in context.Attributes) {
            if (attributeIdMap.ContainsKey(result.Key)) {
                continue;
            }

            var newAttributeType = unitOfWorkHelper.CreateEntity<AttributeType>();

            newMappings.Add(new IdMapping {
                PimId = result.Key,
                CommerceId = newAttributeType.Id
            });

            commerceAttributeTypeRepository.Insert(newAttributeType);

            SetAttributeTypeValues(newAttributeType, result.Value.Property, result.Value.Mapping);
        }

        // Entities are saved before the mappings are written, so each stored mapping points at a
        // saved row.
        await unitOfWorkHelper.UnitOfWork.SaveAsync(context.CancellationToken);

        // The merged map replaces the old one, so the translation and value steps below can
        // resolve the commerce IDs of types inserted in this pass.
        attributeIdMap = UpdateMappings(context, dbAccess, attributeIdMap, newMappings);

        await ProcessAttributeTypeTranslations(context, unitOfWorkHelper, attributeIdMap);

        // New values look up their type's commerce ID in this map. If a type were missing from it,
        // ProcessAttributeValues would throw InvalidDataException.
        await ProcessAttributeValues(context, unitOfWorkHelper, dbAccess, pimAttributeValueIds, attributeIdMap);

        var attributeTypesToDelete = new TableValueParameterFilter<Guid>();
        var pimAttributes = new HashSet<Guid>(pimAttributeIds.Values);

        // Map entries whose key is not a current PIM property ID have their mapped value queued
        // for deletion.
        foreach (var kvp in attributeIdMap) {
            if (!pimAttributes.Contains(kvp.Key)) {
                attributeTypesToDelete.Add(kvp.Value);
            }
        }

        // No delete call is made when nothing is queued or when deletes are disabled.
        if (attributeTypesToDelete.Count == 0 || context.RefreshJobParameters.DisableDataDeletes) {
            return;
        }

        var deletedAttributes = unitOfWorkHelper.DeleteEntities<AttributeType>(attributeTypesToDelete, nameof(AttributeType.Id), DeleteOperation.WhereMatches);

        context.Logger.Info($"Deleted {deletedAttributes} attributes.");
    }

    /// <summary>
    /// Updates, adds and deletes the Label translations of attribute types. An existing row is
    /// queued for deletion when its parent is not in the map, when its PIM attribute is no longer
    /// loaded, or when its PIM translation has a null DisplayName. A row whose language is unknown
    /// to commerce, or missing from the PIM translations, is left as it is.
    /// </summary>
    private static async Task ProcessAttributeTypeTranslations(DataContext context, UnitOfWorkHelper helper, IdMap idMap) {
        IReadOnlyDictionary<string, (Guid LanguageId, bool IsDefault)> languages = await helper.GetCommerceLanguages(context.CancellationToken);
        // Maps language ID back to language code. ToDictionary throws if two codes share one
        // LanguageId.
        Dictionary<Guid, string> reverseMapped = languages.ToDictionary(o => o.Value.LanguageId, o => o.Key);

        IRepository<TranslationProperty> translationRepo = helper.UnitOfWork.GetRepository<TranslationProperty>();

        var translationsToDelete = new TableValueParameterFilter<Guid>();
        string translationParentTable = UnitOfWorkHelper.GetTableNameForEntity<AttributeType>();
        IQueryable<TranslationProperty> existingTranslations = translationRepo.GetTable().Where(o => o.ParentTable == translationParentTable);
        // Records the (commerce parent, language) pairs already updated, so the insert loop adds
        // no second row for them.
        var hasTranslation = new HashSet<(Guid ParentId, Guid LanguageId)>(IdWithComplexKeyComparer.Default);

        foreach (TranslationProperty existingTranslation in existingTranslations) {
            Guid languageId = existingTranslation.LanguageId;
            Guid parentId = existingTranslation.ParentId;

            if (!idMap.TryGetValue(parentId, out Guid pimGuid, out bool _)) {
                translationsToDelete.Add(existingTranslation.Id);

                continue;
            }

            if (!context.Attributes.TryGetValue(pimGuid, out (PropertyProto Property, PropertyMappingProto Mapping) attr)) {
                translationsToDelete.Add(existingTranslation.Id);

                continue;
            }

            PropertyProto property = attr.Property;

            if (!reverseMapped.TryGetValue(languageId, out string? languageCode) || !property.Translations.TryGetValue(languageCode, out PropertyTranslationProto translation)) {
                continue;
            }

            if (translation.DisplayName == null) {
                translationsToDelete.Add(existingTranslation.Id);

                continue;
            }

            existingTranslation.TranslatedValue = translation.DisplayName;
            hasTranslation.Add((parentId, existingTranslation.LanguageId));
        }

        foreach (var result in context.Attributes) {
            PropertyProto attribute = result.Value.Property;
            idMap.TryGetValue(attribute.Id, out Guid commerceAttributeId, out _);

            if (attribute.Translations.Count == 0) {
                continue;
            }

            foreach (KeyValuePair<string, PropertyTranslationProto> translation in attribute.Translations) {
                // A null display name, or a language code that commerce does not know, creates
                // nothing.
                if (translation.Value.DisplayName == null || !languages.TryGetValue(translation.Key, out (Guid LanguageId, bool IsDefault) language)) {
                    continue;
                }

                Guid languageId = language.LanguageId;

                if (hasTranslation.Contains((commerceAttributeId, languageId))) {
                    continue;
                }

                TranslationProperty newTranslation = helper.CreateEntity<TranslationProperty>();
                newTranslation.LanguageId = languageId;
                newTranslation.ParentId = commerceAttributeId;
                newTranslation.ParentTable = translationParentTable;
                // Name records which AttributeType field the translation belongs to.
                newTranslation.Name = nameof(AttributeType.Label);
                newTranslation.TranslatedValue = translation.Value.DisplayName;

                translationRepo.Insert(newTranslation);
            }
        }

        // Inserts and updates are saved before the delete runs.
        await helper.UnitOfWork.SaveAsync(context.CancellationToken);

        if (translationsToDelete.Count == 0 || context.RefreshJobParameters.DisableDataDeletes) {
            return;
        }

        int deletedTranslations = helper.DeleteEntities<TranslationProperty>(translationsToDelete, nameof(TranslationProperty.Id), DeleteOperation.WhereMatches);

        context.Logger.Info($"Deleted {deletedTranslations} attribute type translations.");
    }

    /// <summary>
    /// Syncs attribute values against the map built from valueIds and updates the rows it loads.
    /// Values the map lacks are inserted under their type's commerce ID. It then saves, stores the
    /// new mappings and processes the value translations.
    /// </summary>
    private static async Task ProcessAttributeValues(DataContext context, UnitOfWorkHelper helper, IDataAccess dbAccess, Dictionary<(Guid ParentId, string Value), Guid> valueIds, IdMap attributeIds) {
        IRepository<AttributeValue> attributeValueRepository = helper.UnitOfWork.GetRepository<AttributeValue>();

        IdMap attributeValueIdMap = await dbAccess.SyncIdsForMappingType(IdMappingType.AttributeTypeValue, context, valueIds);

        // nameof(AttributeType.Id) is just the string Id, which matches the Id column of
        // AttributeValue.
        IEnumerable<AttributeValue> values = helper.GetDataWithoutRelationships(attributeValueRepository.GetTable(), attributeValueIdMap.AsTableFilter(), nameof(AttributeType.Id));

        // This set is separate from the one used while building valueIds: here the truncation key
        // uses each entity's commerce AttributeTypeId.
        var valuesTracked = new HashSet<(Guid ParentID, string Value)>(IdWithStringComplexKeyComparer.Default);

        foreach (AttributeValue value in values) {
            // A row with no map entry is tried with its own Id as the PIM ID.
            if (!attributeValueIdMap.TryGetValue(value.Id, out Guid pimId, out _)) {
                pimId = value.Id;
            }

            // Every loaded row must resolve to a PIM value in the context; otherwise the whole run
            // stops with InvalidDataException.
            if (!context.TryGetAttributeByAttributeValueId(pimId, out PropertyValueProto? propertyValue)) {
                throw new InvalidDataException($"Unable to find a PIM Property for PIM Property Value ID {pimId}");
            }

            SetAttributeValues(value, propertyValue, valuesTracked);
        }

        var attributeValueIdMappingsToBeSaved = new IdMappingCollection { CollectionMappingType = IdMappingType.AttributeTypeValue };

        foreach (KeyValuePair<Guid, (PropertyValueProto Value, PropertyProto Property)> result in context.AttributeValues) {
            if (attributeValueIdMap.ContainsKey(result.Key)) {
                continue;
            }

            PropertyProto attribute = result.Value.Property;
            PropertyValueProto attributeValue = result.Value.Value;

            if (!attributeIds.TryGetValue(attribute.Id, out Guid commerceAttributeTypeId, out _)) {
                throw new InvalidDataException($"Unable to determine commerce Id for PIM Proprty Id {attribute.Id}!");
            }

            var newAttributeValue = helper.CreateEntity<AttributeValue>();
            // Set before SetAttributeValues, which uses AttributeTypeId as the truncation key.
            newAttributeValue.AttributeTypeId = commerceAttributeTypeId;

            attributeValueIdMappingsToBeSaved.Add(
                new IdMapping {
                    PimId = attributeValue.Id,
                    CommerceId = newAttributeValue.Id
                }
            );

            SetAttributeValues(newAttributeValue, attributeValue, valuesTracked);

            attributeValueRepository.Insert(newAttributeValue);
        }

        // Saved before the mappings are stored, as with attribute types, and the merged map is
        // then passed to the translation step.
        await helper.UnitOfWork.SaveAsync(context.CancellationToken);

        attributeValueIdMap = UpdateMappings(context, dbAccess, attributeValueIdMap, attributeValueIdMappingsToBeSaved);

        await ProcessAttributeValueTranslations(context, helper, attributeValueIdMap);
    }

    /// <summary>
    /// Follows the same scheme as the attribute type translations, for AttributeValue rows: the
    /// Name is Value and the text comes from the PIM value's translated Value.
    /// </summary>
    private static async Task ProcessAttributeValueTranslations(DataContext context, UnitOfWorkHelper helper, IdMap idMap) {
        IReadOnlyDictionary<string, (Guid LanguageId, bool IsDefault)> languages = await helper.GetCommerceLanguages(context.CancellationToken);
        Dictionary<Guid, string> reverseMapped = languages.ToDictionary(o => o.Value.LanguageId, o => o.Key);

        IRepository<TranslationProperty> translationRepo = helper.UnitOfWork.GetRepository<TranslationProperty>();

        var translationsToDelete = new TableValueParameterFilter<Guid>();
        string translationParentTable = UnitOfWorkHelper.GetTableNameForEntity<AttributeValue>();
        IQueryable<TranslationProperty> existingTranslations = translationRepo.GetTable().Where(o => o.ParentTable == translationParentTable);
        var hasTranslation = new HashSet<(Guid ParentId, Guid LanguageId)>(IdWithComplexKeyComparer.Default);

        foreach (TranslationProperty existingTranslation in existingTranslations) {
            Guid languageId = existingTranslation.LanguageId;
            Guid parentId = existingTranslation.ParentId;

            // ParentId is a commerce ID; idMap gives its PIM value ID, as in the insert loop below.
            if (!idMap.TryGetValue(parentId, out Guid pimValueId, out bool _) || !context.AttributeValues.TryGetValue(pimValueId, out (PropertyValueProto, PropertyProto) attributeValues)) {
                translationsToDelete.Add(existingTranslation.Id);

                continue;
            }

            PropertyValueProto attributeValue = attributeValues.Item1;

            if (!reverseMapped.TryGetValue(languageId, out string? languageCode) || !attributeValue.Translations.TryGetValue(languageCode, out PropertyValueTranslationProto translation)) {
                continue;
            }

            // A null PIM value removes the existing translation instead of blanking it.
            if (translation.Value == null) {
                translationsToDelete.Add(existingTranslation.Id);

                continue;
            }

            existingTranslation.TranslatedValue = translation.Value;
            hasTranslation.Add((parentId, existingTranslation.LanguageId));
        }

        foreach (var result in context.AttributeValues) {
            PropertyValueProto attributeValue = result.Value.Item1;
            idMap.TryGetValue(attributeValue.Id, out Guid commerceAttributeId, out bool _);

            if (attributeValue.Translations.Count == 0) {
                continue;
            }

            foreach (KeyValuePair<string, PropertyValueTranslationProto> translation in attributeValue.Translations) {
                if (translation.Value.Value == null || !languages.TryGetValue(translation.Key, out (Guid LanguageId, bool IsDefault) language)) {
                    continue;
                }

                Guid languageId = language.LanguageId;

                // Pairs already updated in the first loop are not inserted a second time.
                if (hasTranslation.Contains((commerceAttributeId, languageId))) {
                    continue;
                }

                TranslationProperty newTranslation = helper.CreateEntity<TranslationProperty>();
                newTranslation.LanguageId = languageId;
                newTranslation.ParentId = commerceAttributeId;
                newTranslation.ParentTable = translationParentTable;
                newTranslation.Name = nameof(AttributeValue.Value);
                newTranslation.TranslatedValue = translation.Value.Value;

                translationRepo.Insert(newTranslation);
            }
        }

        if (translationsToDelete.Count == 0 || context.RefreshJobParameters.DisableDataDeletes) {
            return;
        }

        int deletedTranslations = helper.DeleteEntities<TranslationProperty>(translationsToDelete, nameof(TranslationProperty.Id), DeleteOperation.WhereMatches);

        context.Logger.Info($"Deleted {deletedTranslations} attribute value translations.");
    }

    /// <summary>
    /// Syncs brands from the values of the PIM property mapped to the Brand product class property.
    /// Each value becomes a Brand named after it, with a unique url segment and its translations.
    /// Brands not handled in this run are deleted at the end.
    /// </summary>
    private static async Task ProcessBrands(DataContext context, UnitOfWorkHelper helper, IDataAccess dbAccess) {
        // When there is no mapped property or it has no values, the method returns before any
        // brand is deleted.
        if (!context.TryGetMappedProductClassProperty("Brand", out PropertyProto? pimMappedToBrand) || pimMappedToBrand.PropertyValues.Count == 0) {
            return;
        }

        var stopWatch = Stopwatch.StartNew();
        context.Logger.Info("Start Brands sync");

        // Keyed by (Guid.Empty, value). ToDictionary throws if two brand values give equal keys
        // under the comparer.
        var pimBrandIds = pimMappedToBrand.PropertyValues.ToDictionary(o => (Guid.Empty, o.Value), o => o.Id, IdWithStringComplexKeyComparer.Default);

        IdMap brandIdMap = await dbAccess.SyncIdsForMappingType(IdMappingType.Brand, context, pimBrandIds);

        IReadOnlyDictionary<string, (Guid LanguageId, bool IsDefault)> commerceLanguages = await helper.GetCommerceLanguages(context.CancellationToken);

        IRepository<Brand> brandRepository = helper.UnitOfWork.GetRepository<Brand>();
        IRepository<TranslationProperty> translationRepository = helper.UnitOfWork.GetRepository<TranslationProperty>();

        var mappingIds = brandIdMap.AsTableFilter();
        // The PIM IDs are added to the filter so that brands whose Id equals the PIM ID, as tried
        // for unmapped brands below, are loaded too.
        mappingIds.UnionWith(pimBrandIds.Values);
        Dictionary<Guid, Brand> brandData = helper.GetDataWithoutRelationships(brandRepository.GetTable(), mappingIds, nameof(EntityBase.Id)).ToDictionary(o => o.Id);

        var brandsToKeep = new TableValueParameterFilter<Guid>();
        var translationsToDelete = new TableValueParameterFilter<Guid>();

        string translationParentTable = UnitOfWorkHelper.GetTableNameForEntity<Brand>();
        // Existing brand translations for the loaded brands, keyed by language, brand and Name. A
        // duplicate key makes ToDictionary throw.
        Dictionary<(Guid LanguageId, Guid ParentId, string Name), TranslationProperty> brandTranslations = helper.GetDataWithoutRelationships(
            translationRepository.GetTable(),
            mappingIds,
            nameof(TranslationProperty.ParentId),
            $"{nameof(TranslationProperty.ParentTable)} = '{translationParentTable}'"
        ).ToDictionary(o => (o.LanguageId, o.ParentId, o.Name));

        // Copied with a case-insensitive comparer, so segments that differ only in case count as
        // the same segment.
        var brandLookUpByUrlSegment = new Dictionary<string, Guid>(await helper.GetBrandsByUrlSegment(context.CancellationToken), StringComparer.OrdinalIgnoreCase);
        
        var newMappings = new IdMappingCollection { CollectionMappingType = IdMappingType.Brand };

        foreach (PropertyValueProto pimBrand in pimMappedToBrand.PropertyValues) {
            Guid pimId = pimBrand.Id;
            // An unmapped PIM brand is looked for under its PIM ID; if no brand has that ID, it
            // gets a new entity and a new mapping.
            if (!brandIdMap.TryGetValue(pimId, out Guid brandId, out bool _)) {
                brandId = pimId;
            }

            if (!brandData.TryGetValue(brandId, out Brand? brand)) {
                brand = helper.CreateEntity<Brand>();
                newMappings.Add(
                    new IdMapping {
                        PimId = pimId,
                        CommerceId = brand.Id
                    }
                );

                brandRepository.Insert(brand);

                // brandId has to be the new entity's Id for the url segment ownership check below.
                brandId = brand.Id;
            }

            int counter = 0;
            string urlSegment = pimBrand.Value.ToFriendlyUrl();
            // The url segment gets -1, -2, ... appended until it is free or already belongs to
            // this brand. For example, "acme" owned by another brand becomes "acme-1", and if that
            // is taken too, "acme-2". Each segment given out is added to the lookup, so two PIM
            // brands in this run that produce the same segment are checked against each other.
            while (brandLookUpByUrlSegment.TryGetValue(urlSegment, out Guid existingBrandWithSameUrl) && brandId != existingBrandWithSameUrl) {
                string tryUrlSegment = urlSegment + $"-{++counter}";
                context.Logger.Warning($"Changing Brand UrlSegment {urlSegment} to {tryUrlSegment} for id {brandId}, it already exists for {existingBrandWithSameUrl}!");

                urlSegment = tryUrlSegment;
            }

            brandLookUpByUrlSegment[urlSegment] = brandId;
            // Every brand handled here, new or existing, is kept by the final delete.
            brandsToKeep.Add(brand.Id);
            brand.Name = pimBrand.Value;
            brand.UrlSegment = urlSegment;
            
            // Translations are matched with the lower-cased brand name as Name, so a renamed brand
            // is looked up under its new name.
            var translationName = brand.Name.ToLowerInvariant();
            foreach (KeyValuePair<string, PropertyValueTranslationProto> translation in pimBrand.Translations) {
                if (!commerceLanguages.TryGetValue(translation.Key, out (Guid LanguageId, bool IsDefault) language)) {
                    continue;
                }

                Guid languageId = language.LanguageId;

                bool hasTranslation = !string.IsNullOrEmpty(translation.Value.Value);

                // With no existing row and no text, there is nothing to do. With text, a missing
                // row is created. With an existing row and no text, the row is queued for
                // deletion.
                if (!brandTranslations.TryGetValue((languageId, brand.Id, translationName), out TranslationProperty? brandTranslation) && !hasTranslation) {
                    continue;
                }

                if (brandTranslation == null) {
                    brandTranslation = helper.CreateEntity<TranslationProperty>();

                    brandTranslation.Name = translationName;
                    brandTranslation.ParentId = brand.Id;
                    brandTranslation.ParentTable = translationParentTable;
                    brandTranslation.LanguageId = languageId;
                    translationRepository.Insert(brandTranslation);
                }

                if (!hasTranslation) {
                    translationsToDelete.Add(brandTranslation.Id);
                }
                else {
                    brandTranslation.TranslatedValue = translation.Value.Value!;
                }
            }
        }

        // Saved before the mappings are stored and before any delete runs.
        await helper.UnitOfWork.SaveAsync(context.CancellationToken);
        brandIdMap = UpdateMappings(context, dbAccess, brandIdMap, newMappings);

        context.Logger.Info($"End Brand sync, {stopWatch.ElapsedMilliseconds} ms");

        if (context.RefreshJobParameters.DisableDataDeletes) {
            return;
        }

        if (translationsToDelete.Count > 0) {
            int deletedTranslations = helper.DeleteEntities<TranslationProperty>(translationsToDelete, nameof(TranslationProperty.Id), DeleteOperation.WhereMatches);
            context.Logger.Info($"Deleted {deletedTranslations} translations.");
        }

        // Deletes every Brand whose Id is not in brandsToKeep, which holds only the brands built
        // from the current PIM values.
        int deletedBrands = helper.DeleteEntities<Brand>(brandsToKeep, nameof(Brand.Id), DeleteOperation.WhereDoesNotMatch);

        context.Logger.Info($"Deleted {deletedBrands} brands.");
    }

    /// <summary>
    /// Used for both updated and new types: copies name and label from PIM, takes the filter,
    /// search, compare and include-on-product flags from the mapping, and marks the type active.
    /// </summary>
    private static void SetAttributeTypeValues(AttributeType entity, PropertyProto source, PropertyMappingProto mapping) {
        entity.Name = source.Name;
        entity.Label = source.DisplayName;
        entity.IsFilter = mapping.AttributeIsFilter;
        entity.IsSearchable = mapping.AttributeIsSearchable;
        entity.IsComparable = mapping.AttributeIsComparable;
        entity.IncludeOnProduct = mapping.AttributeIncludeOnProduct;
        entity.IsActive = true;
    }

    /// <summary>
    /// Returns the value unchanged when it is shorter than the limit. Otherwise it cuts the value
    /// to the limit and records (parentId, cut value) in truncated. With a limit of 255, a
    /// 300-character value becomes its first 255 characters, and a second value under the same
    /// parent with the same first 255 characters throws InvalidDataException. A value of exactly
    /// 255 characters also takes the cutting path: it comes back unchanged but is recorded.
    /// </summary>
    internal static string GetAdjustAttributeValue(string? propertyValue, Guid parentId, HashSet<(Guid ParentId, string Value)> truncated) {
        int maxLength = GetAttributeValueMaxLength();

        if (propertyValue != null && propertyValue.Length < maxLength) {
            return propertyValue;
        }

        string shorter = propertyValue!.Substring(0, maxLength);
        var key = (ParentId: parentId, Value: shorter);

        if (truncated.Contains(key)) {
            throw new InvalidDataException($"Already truncated value for {key}");
        }

        truncated.Add(key);

        return shorter;
    }

    /// <summary>
    /// Reads the StringLength attribute on AttributeValue.Value once by reflection and caches it in
    /// attributeValueMaxLength. Later calls return the cached value.
    /// </summary>
    private static int GetAttributeValueMaxLength() {
        if (attributeValueMaxLength.HasValue) {
            return attributeValueMaxLength.GetValueOrDefault();
        }

        // expecting 255
        PropertyInfo? valueProperty = typeof(AttributeValue).GetProperty(nameof(AttributeValue.Value), BindingFlags.Instance | BindingFlags.Public);
        StringLengthAttribute? maxLengthAttribute = valueProperty?.GetCustomAttribute<StringLengthAttribute>();
        if (maxLengthAttribute == null) {
            // Without the attribute, 255 is cached and used.
            return (attributeValueMaxLength = 255).Value;
        }

        attributeValueMaxLength = maxLengthAttribute.MaximumLength;

        return attributeValueMaxLength.Value;
    }

    /// <summary>
    /// Sets Value through GetAdjustAttributeValue, keyed by entity.AttributeTypeId, so new entities
    /// need AttributeTypeId set first. SortOrder comes from DisplaySequence.
    /// </summary>
    private static void SetAttributeValues(AttributeValue entity, PropertyValueProto source, HashSet<(Guid ParentId, string Value)> truncated) {
        entity.Value = GetAdjustAttributeValue(source.Value, entity.AttributeTypeId, truncated);
        entity.SortOrder = source.DisplaySequence;
        entity.IsActive = true;
    }

    /// <summary>
    /// Stores the new mappings, merges them into a new map and sets that map on the context.
    /// Callers go on with the returned map.
    /// </summary>
    private static IdMap UpdateMappings(DataContext context, IDataAccess dbAccess, IdMap map, IdMappingCollection newMappings) {
        dbAccess.SaveIdMappings(newMappings);
        IdMap updatedMap = map.CreateNewWith(newMappings);
        context.SetIdMap(updatedMap);

        return updatedMap;
    }
}
