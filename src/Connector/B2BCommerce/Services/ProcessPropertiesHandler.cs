/*
 * Synchronizes the PIM properties held in the job context into commerce attribute types, attribute
 * values, their translations and specifications, then removes stored rows the feed no longer
 * carries. ProcessProperties pages through properties mapped to the attribute field. It updates or
 * creates entities keyed by a commerce id from the id-mapping table, or else by the PIM id, and
 * saves each page. It then deletes rows no page touched and calls ProcessSpecificationRecords to
 * prune specification names that are absent from the feed. ProcessAuditProperties is guarded by a
 * custom-record flag: it runs the older audit refresh and writes name-matched id mappings, which
 * ProcessProperties reads to reuse existing attribute types instead of creating new ones.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Repositories.Interfaces;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    internal class ProcessPropertiesHandler
    {
        /// <summary>
        /// Attribute and Specification are the mapped-field values that choose which properties
        /// feed each sync; Property and PropertyValue are the ParentTable values that limit which
        /// translations are loaded.
        /// </summary>
        private const string Attribute = "_Attribute";
        private const string Specification = "_Specification";
        private const string Property = "Property";
        private const string PropertyValue = "PropertyValue";

        /// <summary>
        /// Loads all stored attribute types with their values, and all property and value
        /// translations, once up front, so lookups inside the pages are dictionary hits. batchSize
        /// is used both as the page size and as the delete batch size.
        /// </summary>
        internal static async Task ProcessProperties(
            JobContextPostprocessorJalnotecPimRefresh context,
            IJalnotecPimRefreshEntityManager entityManager,
            IPimDbDataAccess pimDbDataAccess,
            int batchSize = 600)
        {
            var propertiesEntityCount = context.PimProperties.Entities.Count;
            // With no properties in the feed, nothing is synced and nothing is deleted,
            // specifications included, because ProcessSpecificationRecords is only reached at the
            // end.
            if (propertiesEntityCount == 0)
            {
                return;
            }

            // Total drives the page count, but each page is cut from the attribute-mapped subset
            // only, so later pages can come out empty and then save nothing.
            var total = context.PimProperties.Total;
            pimDbDataAccess.EnsureCommerIdtoPimIdTableExists();

            var translationsRepository = entityManager.UnitOfWork.GetRepository<TranslationProperty>();
            var propertyTypeRepository = entityManager.UnitOfWork.GetRepository<AttributeType>();
            var languageRepository = entityManager.UnitOfWork.GetRepository<Language>();

            var attributeTypesInBatch = new List<Guid>(propertiesEntityCount);
            var attributeValuesInBatch = new List<Guid>();
            var translationsDeleteInBatch = new List<Guid>();

            var batches = total.GetNumberOfBatches(batchSize);
            var stopWatch = Stopwatch.StartNew();

            var attributeTypesFromRepo = await propertyTypeRepository
                .GetTable()
                .Include(o => o.AttributeValues)
                .ToDictionaryAsync(o => o.Id, context.CancellationToken);

            // The key is (parent id, name, language id, parent table), the same tuple built for
            // lookups below, where the parent id is the resolved commerce-or-PIM id. Two stored
            // translations with the same key make ToDictionaryAsync throw.
            var translationsTable = await translationsRepository
                .GetTable()
                .Include(o => o.Language)
                .Where(o => o.ParentTable == Property || o.ParentTable == PropertyValue)
                .ToDictionaryAsync(o => Tuple.Create(o.ParentId, o.Name, o.Language.Id, o.ParentTable), context.CancellationToken);

            // Starts as every loaded translation id; each translation written in a page is
            // removed, so whatever remains after the last page is deleted. Example: stored
            // {T1,T2,T3} with T1 and T3 rewritten leaves T2 to delete.
            translationsDeleteInBatch = translationsTable.Select(o => o.Value.Id).ToList();

            // Language codes from the feed are matched regardless of case.
            var languageTable = await languageRepository.GetTable().ToDictionaryAsync(o => o.LanguageCode, StringComparer.OrdinalIgnoreCase, context.CancellationToken);
            // Maps a PIM property id to a stored mapping whose CommerceId names the attribute type
            // to update; ProcessAuditProperties saves mappings of this type.
            var idsInList = pimDbDataAccess.GetIdMappingsForType(MappingType.Property);

            for (int index = 0; index < batches; index++)
            {
                // Cancellation is checked here at the start of each page and passed on to the
                // save.
                context.CancellationToken.ThrowIfCancellationRequested();
                var batch = index + 1;

                context.Logger.Info($"Start Attribute type / Attribute value sync of {total} records, batch {batch} of {batches}");

                stopWatch.Restart();

                // Pages over the properties that have at least one _Attribute mapping;
                // ProcessAuditProperties uses the same filter, skip and take.
                var listPropertiesBatch = context
                             .PimProperties.Entities.Values
                             .Where(o => o.Mappings.Any(p => p.MappedToIscField == Attribute))
                             .Skip(index * batchSize)
                             .Take(batchSize)
                             .ToList();

                // Taken from listPropertiesBatch, so each property of the batch that has a display
                // name gets its display name translations written.
                var bufferedPropertiesBatch = listPropertiesBatch
                                .Where(o => o.Translations.Any(p => p.Value.DisplayName != null))
                                .ToDictionary(x => x.Id);

                // Every value of the batch's properties that has a translated value is kept, so
                // each such value gets its translations written. ToDictionary throws if two values
                // share an Id.
                var bufferedValuesBatch = listPropertiesBatch
                    .SelectMany(o => o.PropertyValues)
                    .Where(p => p.Translations.Any(t => t.Value.Value != null))
                    .ToDictionary(x => x.Id);

                foreach (var property in listPropertiesBatch)
                {
                    var propertyName = property.Name;
                    idsInList.TryGetValue(property.Id, out var mapping);
                    // Example: a mapping P1 -> C7 makes the loop update stored type C7; with no
                    // mapping, the PIM id P1 itself is looked up.
                    var pimOrCommerceId = mapping?.CommerceId ?? property.Id;
                    if (!attributeTypesFromRepo.TryGetValue(pimOrCommerceId, out var attributeType))
                    {
                        attributeType = entityManager.CreateEntity<AttributeType>(propertyName);
                        // A new attribute type takes the PIM id, so on later runs it is found in
                        // attributeTypesFromRepo without needing a mapping.
                        attributeType.Id = property.Id;
                    }

                    // Every type seen in any page is recorded so the final delete keeps it.
                    attributeTypesInBatch.Add(attributeType.Id);

                    attributeType.Name = propertyName;
                    attributeType.Label = property.DisplayName;

                    // With several _Attribute mappings the last one sets the flags; mappings not
                    // targeting _Attribute are skipped.
                    foreach (var propertyAttribute in property.Mappings.Where(p => p.MappedToIscField == Attribute))
                    {
                        attributeType.IsSearchable = propertyAttribute.AttributeIsSearchable;
                        attributeType.IsFilter = propertyAttribute.AttributeIsFilter;
                        attributeType.IsComparable = propertyAttribute.AttributeIsComparable;
                        attributeType.IncludeOnProduct = propertyAttribute.AttributeIncludeOnProduct;
                    }

                    foreach (var attributeValue in property.PropertyValues)
                    {
                        // A stored value matches either by the same text under this type's
                        // resolved id or by the PIM value id. A text match keeps the stored row's
                        // id even when it differs from the PIM id.
                        var valueEntity = attributeType.AttributeValues
                            .FirstOrDefault(o => (o.Value == attributeValue.Value && o.AttributeTypeId == pimOrCommerceId) || o.Id == attributeValue.Id);

                        if (valueEntity is null)
                        {
                            valueEntity = entityManager.CreateEntity<AttributeValue>(attributeType.Id, propertyName);
                            valueEntity.Id = attributeValue.Id;
                        }

                        // Recorded so the delete after the last page keeps this value.
                        attributeValuesInBatch.Add(valueEntity.Id);

                        valueEntity.Value = attributeValue.Value;
                        valueEntity.SortOrder = attributeValue.DisplaySequence;

                        // Only values with at least one non-null translated text are in
                        // bufferedValuesBatch, so the other values skip the translation loop.
                        if (bufferedValuesBatch.TryGetValue(attributeValue.Id, out var value))
                        {
                            foreach (var translation in attributeValue.Translations)
                            {
                                // A translation whose language code is not in the language
                                // table is skipped.
                                if (translation.Value.Value != null && languageTable.TryGetValue(translation.Key, out var language))
                                {
                                    // Value translations are keyed by the resolved type id plus
                                    // the value text. If a value's text changes, no stored key
                                    // matches, so a new translation is made and the old one is
                                    // left in the delete list.
                                    if (!translationsTable.TryGetValue(Tuple.Create(pimOrCommerceId, attributeValue.Value, language.Id, PropertyValue), out var translationProperty))
                                    {
                                        translationProperty = entityManager.CreateEntity<TranslationProperty>(language.Id, MappingType.PropertyValue.ToString(), pimOrCommerceId, propertyName);
                                    }

                                    translationProperty.TranslatedValue = translation.Value.Value;
                                    // Name is set to the value text, the same text used in the
                                    // lookup key, so the next run finds this row.
                                    translationProperty.Name = attributeValue.Value;

                                    // Removing the id spares this translation from the final
                                    // delete; List.Remove scans the list, so its cost grows with
                                    // the number of stored translations.
                                    translationsDeleteInBatch.Remove(translationProperty.Id);
                                }
                            }
                        }
                    }

                    // Property translations are written only for properties that have at least one
                    // non-null display name.
                    if (bufferedPropertiesBatch.TryGetValue(property.Id, out var propertyFromDictionary))
                    {
                        foreach (var translation in property.Translations)
                        {
                            if (translation.Value.DisplayName != null && languageTable.TryGetValue(translation.Key, out var language))
                            {
                                // Keyed by resolved id, property name and language, so a renamed
                                // property gets new translations and its old ones fall to the
                                // final delete.
                                if (!translationsTable.TryGetValue(Tuple.Create(pimOrCommerceId, propertyName, language.Id, Property), out var translationProperty))
                                {
                                    translationProperty = entityManager.CreateEntity<TranslationProperty>(language.Id, MappingType.Property.ToString(), pimOrCommerceId, propertyName);
                                }

                                translationProperty.TranslatedValue = translation.Value.DisplayName;
                                translationProperty.Name = propertyName;

                                translationsDeleteInBatch.Remove(translationProperty.Id);
                            }
                        }
                    }
                }

                // Each page is saved on its own; an exception in a later page leaves the earlier
                // pages saved, and none of the deletes below run.
                await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
                context.Logger.Info($"End Attribute type / Attribute value sync of batch {batch}, {stopWatch.ElapsedMilliseconds} ms");
            }

            stopWatch.Restart();
            context.Logger.Info($"Start Attribute type / Attribute value deletes");
            // Value and type deletes keep only the ids recorded during the pages, while the
            // translation delete removes only ids still in the delete list. The 300 is the same
            // argument named maxDeleteTimeInSeconds in ProcessSpecificationRecords.
            entityManager.UnitOfWork.GetRepository<AttributeValue>()
                .BatchDelete(o => !attributeValuesInBatch.Contains(o.Id), batchSize, 300);
            propertyTypeRepository.BatchDelete(o => !attributeTypesInBatch.Contains(o.Id), batchSize, 300);
            translationsRepository.BatchDelete(o => translationsDeleteInBatch.Contains(o.Id), batchSize, 300);

            await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
            stopWatch.Stop();
            context.Logger.Info($"End Attribute type / Attribute value deletes, {stopWatch.ElapsedMilliseconds} ms");
            // Specifications are pruned only after the attribute data and its deletes have been
            // saved.
            await ProcessSpecificationRecords(context, entityManager, batchSize);
        }

        /// <summary>
        /// Gathers the names of _Specification-mapped properties that already exist in the
        /// specification table and deletes stored specifications whose names are not among them; no
        /// specification row is created or updated here.
        /// </summary>
        internal static async Task ProcessSpecificationRecords(
            JobContextPostprocessorJalnotecPimRefresh context,
            IJalnotecPimRefreshEntityManager entityManager,
            int batchSize)
        {
            var total = context.PimProperties.Total;
            var batches = total.GetNumberOfBatches(batchSize);
            var specificationRepository = entityManager.UnitOfWork.GetRepository<Specification>();

            var allInProtoList = context.PimProperties.Entities.Values
                .Where(o => o.Mappings.Any(p => p.MappedToIscField == Specification)).ToList();

            // Holds distinct names only, so the dictionary works as a set of stored names; rows
            // sharing a name are deleted together below.
            var specificationsInIscTable = await specificationRepository.GetTable()
                .Select(x => new { x.Name }).Distinct()
                .ToDictionaryAsync(o => o.Name, context.CancellationToken);

            var codesInProtobuf = new HashSet<string>();
            var stopWatch = Stopwatch.StartNew();
            var specificationNamesInBatch = new List<string>();
            context.Logger.Info($"Start Specification delete");
            stopWatch.Restart();
            // Each pass walks the whole specification list, not a page, so names repeat in
            // specificationNamesInBatch; the Except below drops the repeats. If batches is zero,
            // the list stays empty and every stored name is deleted.
            for (int index = 0; index < batches; index++)
            {
                var batch = index + 1;

                foreach (var property in allInProtoList)
                {
                    var name = property.Name;
                    codesInProtobuf.Add(name);
                    if (specificationsInIscTable.TryGetValue(name, out var specificationFromRepo))
                    {
                        specificationNamesInBatch.Add(specificationFromRepo.Name);
                    }
                }

                await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
                context.Logger.Info($"End Specification sync of batch {batch}, {stopWatch.ElapsedMilliseconds} ms");
            }

            // Names in the table minus the stored names still in the feed; the delete therefore
            // matches only stored specifications that are no longer in the feed.
            var specificationsToDelete = specificationsInIscTable.Keys.Except(specificationNamesInBatch).ToArray();
            stopWatch.Restart();
            context.Logger.Info($"Start Specification delete");
            var maxDeleteTimeInSeconds = 300;
            // Example: stored names {A,B,C} with A and C in the feed give {B} to delete; a name D
            // found only in the feed is neither added nor deleted.
            specificationRepository.BatchDelete(o => specificationsToDelete.Contains(o.Name), batchSize, maxDeleteTimeInSeconds);

            context.Logger.Info($"End Specification delete, {stopWatch.ElapsedMilliseconds} ms");
            await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
        }

        /// <summary>
        /// Does nothing once the RanPropAuditData record reports true. Otherwise it runs the older
        /// audit refresh, then records page by page which stored attribute types already match a
        /// PIM property by name.
        /// </summary>
        internal static async Task ProcessAuditProperties(
            JobContextPostprocessorJalnotecPimRefresh context,
            IJalnotecPimRefreshEntityManager entityManager,
            IPimDbDataAccess pimDbDataAccess,
            IUnitOfWork unitOfWork,
            IJalnotecPimApiService jalnotecPimApiService,
            IJobLogger jobLogger,
            IJalnotecPimRefreshService jalnotecPimRefreshService,
            IntegrationConnection jalnotecPimIntegrationConnection,
            HttpConnectionHandler httpConnectionHandler,
            int batchSize = 600)
        {
            var total = context.PimProperties.Total;
            var auditRanBefore = pimDbDataAccess.GetCustomTableForType(AuditRecordCheck.RanPropAuditData);

            var batches = total.GetNumberOfBatches(batchSize);
            var attributeTypeRepository = entityManager.UnitOfWork.GetRepository<AttributeType>();

            if (auditRanBefore)
            {
                return;
            }

            // The older refresh job gets the collaborators passed in as arguments, not the entity
            // manager's unit of work.
            var oldReferenceJob = new JobPostprocessorJalnotecPimDataSyncBase.OldRefreshJob(
                unitOfWork,
                jalnotecPimApiService,
                jobLogger,
                jalnotecPimRefreshService,
                jalnotecPimIntegrationConnection,
                pimDbDataAccess,
                httpConnectionHandler);
            // The audit runs before the mappings and its flag is saved after them, so a failure
            // while mapping leaves the flag unset and the next run retries.
            oldReferenceJob.RefreshAndPublishPropertyAudits(0, context.RefreshJobParameters);
            List<CustomRecords> customRecords = new List<CustomRecords>();
            // The flag's value is the text of true, stored under the RanPropAuditData field name.
            customRecords.Add(new CustomRecords { Id = Guid.NewGuid(), CustomField = nameof(AuditRecordCheck.RanPropAuditData), Value = true.ToString() });

            var attributeValueRepository = entityManager.UnitOfWork.GetRepository<AttributeValue>();
            var attributeTypesFromRepo = new Dictionary<Guid, AttributeType>();
            for (int index = 0; index < batches; index++)
            {
                var attributePropertiesInBatch = context
                                                    .PimProperties.Entities.Values
                                                    .Where(o => o.Mappings.Any(p => p.MappedToIscField == Attribute))
                                                    .Skip(index * batchSize)
                                                    .Take(batchSize)
                                                    .ToList();

                // Repeats the filter, skip and take of attributePropertiesInBatch, so it holds
                // exactly that page's names.
                var attributeNamesInProtobuf = context
                    .PimProperties.Entities.Values
                    .Where(o => o.Mappings.Any(p => p.MappedToIscField == Attribute))
                    .Skip(index * batchSize)
                    .Take(batchSize)
                    .Select(o => o.Name)
                    .ToList();

                // Fetches the stored attribute types whose names appear in this page, reading only
                // Id and Name.
                var entries = await attributeTypeRepository
                .GetTable()
                    .Where(o => attributeNamesInProtobuf.Contains(o.Name))
                    .Select(o => new { o.Id, o.Name })
                    .ToListAsync(context.CancellationToken);

                var attributeNameList = attributePropertiesInBatch
                    .Select(o => new LookupIdMapping { Id = o.Id, Name = o.Name })
                    .ToList();

                // Pairs stored types with PIM properties by exactly equal names. Example: stored
                // type C7 and PIM property P1, both named Color, give CommerceId C7 and PimId P1.
                // A name shared by two stored types yields two mappings for one PIM id; a property
                // with no stored match yields none.
                var idsList = entries
                    .Select(o => new LookupIdMapping { Id = o.Id, Name = o.Name })
                    .ToList()
                    .Join(
                attributeNameList, t => t.Name, m => m.Name, (t, m) => new IdMapping
                {
                    CommerceId = t.Id,
                    PimId = m.Id,
                    MappingType = MappingType.Property
                }).ToList();

                attributeTypesFromRepo = await attributeTypeRepository
                                .GetTable()
                                .Include(o => o.AttributeValues)
                                .Where(o => attributeNamesInProtobuf.Contains(o.Name))
                                .ToDictionaryAsync(o => o.Id, context.CancellationToken);

                // Mappings are saved per page, so an interrupted run keeps the mappings from
                // earlier pages even though the flag stays unset.
                pimDbDataAccess.SaveIdMappings(idsList, MappingType.Property);
            }

            pimDbDataAccess.SaveCustomRecords(customRecords);
        }
    }
}
