/*
 * Copies the PIM property feed held in the job context into commerce attribute types, attribute
 * values, their translations, specifications and brands, and records how PIM ids map to existing
 * commerce ids. ProcessAuditProperties is meant to run once per database: it pairs commerce rows
 * with PIM items by name through GetIdMapping, stores the pairs, then saves a marker that makes
 * later calls return early. ProcessProperties reads those stored pairs, so a paired item updates
 * its commerce row instead of creating one under the PIM id. It finishes by calling
 * ProcessSpecificationRecords and then ProcessBrandRecords. The sync steps share the entity
 * manager's unit of work and save it after each property batch and after their deletes.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading.Tasks;
	using Jalnotec.Core.Interfaces.Data;
	using Jalnotec.Core.Interfaces.ExtendedProperties;
	using Jalnotec.Core.Providers;
	using Jalnotec.Data.Entities;
	using Jalnotec.Data.Repositories.Interfaces;
	using Jalnotec.Integration.WebService.Interfaces;
	using Jalnotec.Pim.Connector.B2BCommerce.Helpers;
	using Jalnotec.Pim.Connector.B2BCommerce.Http;
	using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
	using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;
	using Jalnotec.Pim.Data;
	using Jalnotec.Pim.Data.Protos;
	using Microsoft.Data.SqlClient;
	using Microsoft.EntityFrameworkCore;

	/// <summary>
	/// Holds the static steps of the PIM refresh postprocessor; none keeps state between calls, and
	/// all input comes from the job context and the services passed in.
	/// </summary>
	internal static class ProcessPropertiesHandlers
	{
		/// <summary>
		/// Attribute, Brand and Specification are compared with a mapping's MappedToIscField, while
		/// Property and PropertyValue are ParentTable values of stored translations.
		/// </summary>
		private const string Attribute = "_Attribute";
		private const string Brand = "Brand";
		private const string Property = "Property";
		private const string PropertyValue = "PropertyValue";
		private const string Specification = "_Specification";

		/// <summary>
		/// Builds commerce-to-PIM id pairs for one page of the feed, chosen by index and batchSize,
		/// for every request in idMappingList. Pairs are found by name only: a commerce row and a
		/// PIM item or value with equal names form one IdMapping, which takes the request's mapping
		/// type.
		/// </summary>
		internal static async Task<List<IdMapping>> GetIdMapping(
			List<GetIdMappingsRequest> idMappingList,
			JobContextPostprocessorJalnotecPimRefresh context,
			int index,
			int batchSize,
			IJalnotecPimRefreshEntityManager entityManager)
		{
			var idMappings = new List<IdMapping>();

			foreach (var idMapping in idMappingList)
			{
				List<LookupIdMapping> dbIdMapping = new();
				// The page holds the feed properties mapped to the request's IscField, and the
				// id/name list here and the name list below are taken from that same page.
				List<LookupIdMapping> idMappingFromPimDatabase = context.PimProperties.Entities.Values
					.Where(o => o.Mappings.Any(p => p.MappedToIscField == idMapping.IscField))
					.Skip(index * batchSize)
					.Take(batchSize)
					.Select(o => new LookupIdMapping { Id = o.Id, Name = o.Name })
					.ToList();

				var namesInProtobuf = context.PimProperties.Entities.Values
					.Where(o => o.Mappings.Any(p => p.MappedToIscField == idMapping.IscField))
					.Skip(index * batchSize)
					.Take(batchSize)
					.Select(o => o.Name)
					.ToList();

				// A mapping type other than Property or Brand leaves dbIdMapping empty, so the
				// join yields no pairs for that request.
				switch (idMapping.MappingType)
				{
					case MappingType.Property:
						// Only attribute types whose name is among this page's property names are
						// loaded, which keeps the query to one page.
						var lookupIdMapping = await entityManager.UnitOfWork
							.GetRepository<AttributeType>()
							.GetTable()
							.Where(o => namesInProtobuf.Contains(o.Name))
							.Select(o => new { o.Id, o.Name })
							.ToListAsync(context.CancellationToken);
						dbIdMapping.AddRange(lookupIdMapping.Select(o => new LookupIdMapping { Id = o.Id, Name = o.Name }).ToList());
						break;
					case MappingType.Brand:
						// For brands, the names come from the values of the brand-mapped
						// properties, not from the property names. Paging still counts properties,
						// so a page of 600 properties can hold any number of values.
						IEnumerable<List<LookupIdMapping>> idMappingInProtobuf = context.PimProperties.Entities.Values
							.Where(o => o.Mappings.Any(p => p.MappedToIscField == idMapping.IscField))
							.Skip(index * batchSize)
							.Take(batchSize)
							.Select(o => o.PropertyValues.ToList()
							.Select(p => new LookupIdMapping { Id = p.Id, Name = p.Value }).ToList());

						var brandNames = context.PimProperties.Entities.Values
							.Where(o => o.Mappings.Any(p => p.MappedToIscField == idMapping.IscField))
							.Skip(index * batchSize)
							.Take(batchSize)
							.Select(o => o.PropertyValues.ToList().Select(p => p.Value).ToList());

						// Both lists are overwritten with the flattened values, so the join below
						// pairs brand rows with PIM value ids.
						namesInProtobuf = brandNames.SelectMany(namesInProto => namesInProto).ToList();
						idMappingFromPimDatabase = idMappingInProtobuf.SelectMany(idMappingInPro => idMappingInPro).ToList();

						var brandTypeRepository = entityManager.UnitOfWork.GetRepository<Brand>();
						List<Brand> brandTypes = await brandTypeRepository.GetTable()
							.Where(o => namesInProtobuf.Contains(o.Name))
							.ToListAsync(context.CancellationToken);

						dbIdMapping = brandTypes.Select(o => new LookupIdMapping { Id = o.Id, Name = o.Name }).ToList();
						break;
				}

				// The join compares names with the default string comparer, so a match must be
				// exact. A name shared by several rows gives one pair per combination; for
				// example, two brands named 'X' and one value 'X' give two pairs.
				var matchedMappings = dbIdMapping
					.Join(
						idMappingFromPimDatabase,
						t => t.Name,
						m => m.Name,
						(t, m) => new IdMapping
						{
							CommerceId = t.Id,
							PimId = m.Id,
							MappingType = idMapping.MappingType
						});

				idMappings.AddRange(matchedMappings.ToList());
			}

			return idMappings;
		}

		/// <summary>
		/// Runs the one-time audit. Unless the RanPropAuditData marker is found, it refreshes and
		/// publishes property audits, then pages through the feed saving name-matched property and
		/// brand id pairs, and saves the marker last.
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

			// The mapping table must exist before the marker check and before any SaveIdMappings
			// call below.
			pimDbDataAccess.EnsureCommerIdtoPimIdTableExists();
			var auditCheck = pimDbDataAccess.GetCustomTableForType(AuditRecordCheck.RanPropAuditData);

			// When the check reports the marker, the whole audit is skipped, including the audit
			// refresh.
			if (auditCheck)
			{
				return;
			}

			// The batch count comes from Total for the whole feed, while each page in GetIdMapping
			// is taken only from properties mapped to one field. Later pages may therefore be
			// empty and add no pairs.
			var batches = total.GetNumberOfBatches(batchSize);

			JobPostprocessorJalnotecPimDataSyncBase.OldRefreshJob refreshJob = new JobPostprocessorJalnotecPimDataSyncBase.OldRefreshJob(
				unitOfWork,
				jalnotecPimApiService,
				jobLogger,
				jalnotecPimRefreshService,
				jalnotecPimIntegrationConnection,
				pimDbDataAccess,
				httpConnectionHandler);

			// The audit refresh runs before any mapping batch, starting at 0 with the job's
			// refresh parameters.
			refreshJob.RefreshAndPublishPropertyAudits(0, context.RefreshJobParameters);

			List<CustomRecords> customAuditValuesForHistoryAudits = new List<CustomRecords>();
			// The marker record holds the text of true; it is only built here and is written after
			// the loop.
			var historyAuditCreated = new CustomRecords()
			{
				Id = Guid.NewGuid(),
				CustomField = nameof(AuditRecordCheck.RanPropAuditData),
				Value = true.ToString(),
			};
			customAuditValuesForHistoryAudits.Add(historyAuditCreated);

			// The two requests work as follows: properties mapped to _Attribute are paired with
			// attribute types, and values of properties mapped to Brand are paired with brands.
			List<GetIdMappingsRequest> idMappingList = new()
			{
				new GetIdMappingsRequest
				{
					Id = Guid.NewGuid(),
					IscField = Attribute,
					MappingType = MappingType.Property,
				},
				new GetIdMappingsRequest
				{
					Id = Guid.NewGuid(),
					IscField = Brand,
					MappingType = MappingType.Brand,
				},
			};

			for (int index = 0; index < batches; index++)
			{
				List<IdMapping> idMapping = await GetIdMapping(idMappingList, context, index, batchSize, entityManager);
				// Property and brand mappings from GetIdMapping are each saved under their own
				// mapping type.
				foreach (var request in idMappingList)
				{
					pimDbDataAccess.SaveIdMappings(idMapping.Where(o => o.MappingType == request.MappingType).ToList(), request.MappingType);
				}
			}

			// The marker is saved after the mapping batches run, so if a batch throws, the next
			// run does the mappings again.
			pimDbDataAccess.SaveCustomRecords(customAuditValuesForHistoryAudits);
			customAuditValuesForHistoryAudits.Clear();
		}

		/// <summary>
		/// Upserts one brand for each value of each Brand-mapped property, then removes the brands
		/// not seen in this pass. A value's id is first looked up in the stored brand mappings, so
		/// a brand paired during the audit keeps its commerce id. An unpaired value creates a brand
		/// whose id is the PIM value id.
		/// </summary>
		internal static async Task ProcessBrandRecords(
			JobContextPostprocessorJalnotecPimRefresh context,
			IJalnotecPimRefreshEntityManager entityManager,
			IPimDbDataAccess pimDbDataAccess)
		{
			var brandTypeRepository = entityManager.UnitOfWork.GetRepository<Brand>();
			// All brands are loaded once and keyed by id; brands created in the loop below are not
			// added to this dictionary.
			var brandTable = await brandTypeRepository.GetTable().ToDictionaryAsync(o => o.Id, context.CancellationToken);
			var idsInList = pimDbDataAccess.GetIdMappingsForType(MappingType.Brand);

			var stopWatch = Stopwatch.StartNew();
			List<Guid> brandIdsInBatch = new();

			context.Logger.Info("Start Brands sync");
			stopWatch.Restart();
			foreach (var property in context.PimProperties.Entities.Values.Where(o => o.Mappings.Any(p => p.MappedToIscField == Brand)).ToList())
			{
				foreach (var attributeValue in property.PropertyValues)
				{
					idsInList.TryGetValue(attributeValue.Id, out var idMapping);
					// Example: if value id P is mapped to commerce id C, brand C is looked up;
					// with no mapping, brand P is looked up.
					var commerceIdOrPimId = idMapping != null ? idMapping.CommerceId : attributeValue.Id;

					if (!brandTable.TryGetValue(commerceIdOrPimId, out var brand))
					{
						brand = entityManager.CreateEntity<Brand>(attributeValue.Value);
						// A new brand takes the PIM value id, so the next run finds it by that id
						// without needing a mapping.
						brand.Id = attributeValue.Id;
					}

					brandIdsInBatch.Add(brand.Id);
					// Name and UrlSegment are both set to the feed value on every run, for new and
					// existing brands alike.
					brand.Name = brand.UrlSegment = attributeValue.Value;
				}
			}

			context.Logger.Info($"End Brand sync, {stopWatch.ElapsedMilliseconds} ms");

			var deleteBatchSize = 300;
			// Brands whose id was not collected above are deleted in groups of 300. With no
			// Brand-mapped property the list is empty, so every brand matches the filter.
			brandTypeRepository.BatchDelete(o => !brandIdsInBatch.Contains(o.Id), deleteBatchSize, 90);
			await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
		}

		/// <summary>
		/// Upserts attribute types, their values and their translations, page by page, from the
		/// properties mapped to _Attribute or Brand. It then deletes what the run did not touch and
		/// runs the specification and brand steps.
		/// </summary>
		internal static async Task ProcessProperties(
			JobContextPostprocessorJalnotecPimRefresh context,
			IJalnotecPimRefreshEntityManager entityManager,
			IPimDbDataAccess pimDbDataAccess,
			int batchSize = 600)
		{
			// An empty feed returns before any delete, so existing rows are left as they are, and
			// the specification and brand steps are not reached from here.
			if (context.PimProperties.Entities.Count == 0)
			{
				return;
			}

			var total = context.PimProperties.Total;
			var translationsRepository = entityManager.UnitOfWork.GetRepository<TranslationProperty>();
			var attributeTypeRepository = entityManager.UnitOfWork.GetRepository<AttributeType>();
			var languageRepository = entityManager.UnitOfWork.GetRepository<Language>();
			// These id lists grow across all batches and are used only after the loop, so they
			// cover the whole feed. Despite its name, translationsDeleteInBatch collects the
			// translations written in this run.
			var attributeTypesInBatch = new List<Guid>(context.PimProperties.Entities.Count);
			var attributeValuesInBatch = new List<Guid>();
			var translationsDeleteInBatch = new List<Guid>();
			var batches = total.GetNumberOfBatches(batchSize);
			var stopWatch = Stopwatch.StartNew();

			var attributeTypesFromRepo = await attributeTypeRepository.GetTable()
				.Include(o => o.AttributeValues)
				.ToDictionaryAsync(o => o.Id, context.CancellationToken);

			// Existing translations are keyed by parent id, name, language id and parent table; a
			// duplicate key in the table makes ToDictionaryAsync throw.
			var translationsTable = await translationsRepository.GetTable()
				.Include(o => o.Language)
				.Where(o => o.ParentTable == Property || o.ParentTable == PropertyValue)
				.ToDictionaryAsync(o => Tuple.Create(o.ParentId, o.Name, o.Language.Id, o.ParentTable), context.CancellationToken);

			// Language codes from the feed's translation keys are matched case-insensitively, and
			// a code with no language row is skipped further down.
			var languageTable = await languageRepository.GetTable().ToDictionaryAsync(o => o.LanguageCode, StringComparer.OrdinalIgnoreCase, context.CancellationToken);

			// Keyed by PIM property id; the CommerceId of a hit names the attribute type to
			// update.
			var idsInList = pimDbDataAccess.GetIdMappingsForType(MappingType.Property);

			for (int index = 0; index < batches; index++)
			{
				context.CancellationToken.ThrowIfCancellationRequested();

				var batch = index + 1;
				context.Logger.Info($"Start Attribute type / Attribute value sync of {total} records, batch {batch} of {batches}");
				stopWatch.Restart();

				// Each batch pages by index * batchSize; with batchSize 600, batch 3 covers
				// filtered items 1200 to 1799. The two lookups below are taken from that chunk, so
				// they cover the same items.
				var itemsInChunk = context.PimProperties.Entities.Values
					.Where(o => o.Mappings.Any(p => p.MappedToIscField == Attribute || p.MappedToIscField == Brand))
					.Skip(index * batchSize)
					.Take(batchSize)
					.ToList();

				// Property-level translations are handled only for _Attribute-mapped items with a
				// display name in some language, so items mapped only to Brand get none.
				var translationForItemsInChunk = itemsInChunk
					.Where(o => o.Mappings.Any(p => p.MappedToIscField == Attribute) && o.Translations.Any(p => p.Value.DisplayName != null))
					.ToDictionary(x => x.Id);

				// Every value in the chunk with any translated value is taken, so translations
				// are applied to each such value of a property.
				var attributeValuesInChunk = itemsInChunk
					.SelectMany(o => o.PropertyValues)
					.Where(p => p.Translations.Any(t => t.Value.Value != null))
					.OfType<PropertyValueProto>()
					.ToDictionary(x => x.Id);

				foreach (var item in itemsInChunk)
				{
					var name = item.Name;
					idsInList.TryGetValue(item.Id, out var idMapping);
					// This is the attribute type id in use: the mapped commerce id when the audit
					// paired this property, otherwise the PIM id. It also serves as the parent id
					// of the translations written below.
					var pimOrCommerceId = idMapping != null ? idMapping.CommerceId : item.Id;

					if (!attributeTypesFromRepo.TryGetValue(pimOrCommerceId, out var attributeType))
					{
						attributeType = entityManager.CreateEntity<AttributeType>(name);
						// A new type takes the PIM property id, which later runs find directly.
						attributeType.Id = item.Id;
					}

					attributeTypesInBatch.Add(attributeType.Id);
					attributeType.Name = name;
					attributeType.Label = item.DisplayName;

					// When a property has several _Attribute or Brand mappings, the last one's flags
					// win; other mappings are skipped.
					foreach (var mapping in item.Mappings.Where(p => p.MappedToIscField == Attribute || p.MappedToIscField == Brand))
					{
						attributeType.IsSearchable = mapping.AttributeIsSearchable;
						attributeType.IsFilter = mapping.AttributeIsFilter;
						attributeType.IsComparable = mapping.AttributeIsComparable;
						attributeType.IncludeOnProduct = mapping.AttributeIncludeOnProduct;
					}

					foreach (var attributeValue in item.PropertyValues)
					{
						// Because && binds tighter than ||, a value matches when its text equals
						// the feed value ignoring case and it belongs to this type, or when its id
						// equals the feed value's id. For example, a stored 'Red' matches a feed
						// 'RED' by text, and a renamed value matches by id.
						AttributeValue value = attributeType.AttributeValues
							.FirstOrDefault(o => o.Value.EqualsCaseInsensitive(attributeValue.Value) && o.AttributeTypeId == pimOrCommerceId || o.Id == attributeValue.Id);

						if (value == null)
						{
							value = entityManager.CreateEntity<AttributeValue>(attributeType.Id, attributeValue.Value);
							value.Id = attributeValue.Id;
						}

						attributeValuesInBatch.Add(value.Id);
						// Value and SortOrder are overwritten from the feed, so a match by id also
						// renames the value.
						value.Value = attributeValue.Value;
						value.SortOrder = attributeValue.DisplaySequence;

						// Only values with at least one non-null translated text are in this
						// lookup; other values skip the translation step.
						if (attributeValuesInChunk.TryGetValue(attributeValue.Id, out var attributeInBatch))
						{
							foreach (var translation in attributeValue.Translations)
							{
								if (translation.Value.Value != null)
								{
									languageTable.TryGetValue(translation.Key, out var language);
									if (language != null)
									{
										// Value translations are keyed by the attribute type id
										// rather than the value id, together with the value text,
										// the language and PropertyValue.
										if (!translationsTable.TryGetValue(Tuple.Create(pimOrCommerceId, attributeValue.Value, language.Id, PropertyValue), out var translationProperty))
										{
											// A new translation starts with the property name as
											// its name and is renamed to the value text a few
											// lines below.
											translationProperty = entityManager.CreateEntity<TranslationProperty>(language.Id, MappingType.PropertyValue.ToString(), pimOrCommerceId, name);
										}

										translationProperty.TranslatedValue = translation.Value.Value;
										translationProperty.Name = attributeValue.Value;
										// Recording the id here keeps this translation out of the
										// final translation delete.
										translationsDeleteInBatch.Add(translationProperty.Id);
									}
								}
							}
						}
					}

					if (translationForItemsInChunk.TryGetValue(item.Id, out var translations))
					{
						foreach (var translation in item.Translations)
						{
							if (translation.Value.DisplayName != null)
							{
								languageTable.TryGetValue(translation.Key, out var language);
								if (language != null)
								{
									// Property translations are keyed by the attribute type id and
									// the property name, so renaming a property creates a new
									// translation and leaves the old one unrecorded.
									if (!translationsTable.TryGetValue(Tuple.Create(pimOrCommerceId, name, language.Id, Property), out var translationProperty))
									{
										translationProperty = entityManager.CreateEntity<TranslationProperty>(language.Id, MappingType.Property.ToString(), pimOrCommerceId, name);
									}

									translationProperty.TranslatedValue = translation.Value.DisplayName;
									translationProperty.Name = name;
									translationsDeleteInBatch.Add(translationProperty.Id);
								}
							}
						}
					}
				}

				// Saving per batch writes each page's changes before the next page starts, so a
				// cancellation between batches leaves the earlier pages saved.
				await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
				context.Logger.Info($"End Attribute type / Attribute value sync of batch {batch}, {stopWatch.ElapsedMilliseconds} ms");
			}

			stopWatch.Restart();
			context.Logger.Info("Start Attribute type deletes");
			// The deletes run only after all batches, because the id lists are complete only then.
			await PimDbDataAccess.DeleteEntities<AttributeType>(attributeTypesInBatch, entityManager.UnitOfWork, context.Logger, batchSize, context.CancellationToken);
			context.Logger.Info($"End Attribute type / Attribute value deletes, {stopWatch.ElapsedMilliseconds} ms");

			context.Logger.Info("Start Attribute value deletes");
			await PimDbDataAccess.DeleteEntities<AttributeValue>(attributeValuesInBatch, entityManager.UnitOfWork, context.Logger, batchSize, context.CancellationToken);
			context.Logger.Info($"End Attribute type / Attribute value deletes, {stopWatch.ElapsedMilliseconds} ms");

			// Translations of other parent tables are kept too, so only Property and PropertyValue
			// translations not written in this run are deleted.
			translationsDeleteInBatch.AddRange(await translationsRepository.GetTable()
				.Where(o => o.ParentTable != Property && o.ParentTable != PropertyValue)
				.Select(o => o.Id)
				.ToListAsync(context.CancellationToken));
			context.Logger.Info("Start Translation deletes");
			await PimDbDataAccess.DeleteEntities<TranslationProperty>(translationsDeleteInBatch, entityManager.UnitOfWork, context.Logger, batchSize, context.CancellationToken);
			context.Logger.Info($"End Attribute type / Attribute value deletes, {stopWatch.ElapsedMilliseconds} ms");

			await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
			stopWatch.Stop();

			// Specifications and brands are processed only after the attribute work and its
			// deletes are saved.
			await ProcessSpecificationRecords(context, entityManager, batchSize);
			await ProcessBrandRecords(context, entityManager, pimDbDataAccess);
		}

		/// <summary>
		/// Removes stored specifications whose name is not the name of any property mapped to
		/// _Specification; it creates and updates nothing. A SqlException from the deletes is
		/// logged, and the save still runs.
		/// </summary>
		internal static async Task ProcessSpecificationRecords(JobContextPostprocessorJalnotecPimRefresh context, IJalnotecPimRefreshEntityManager entityManager, int batchSize)
		{
			var total = context.PimProperties.Total;
			List<string> specificationInBatch;
			var batches = total.GetNumberOfBatches(batchSize);
			int timeout = 300;
			var specRepository = entityManager.UnitOfWork.GetRepository<Specification>();

			var specificationProperties = context.PimProperties.Entities.Values
				.Where(o => o.Mappings.Any(p => p.MappedToIscField == Specification))
				.ToList();

			// Only distinct names are loaded, so the dictionary keys stay unique even when several
			// specifications share a name.
			var specTable = await specRepository.GetTable()
				.Select(x => new { x.Name })
				.Distinct()
				.ToDictionaryAsync(o => o.Name, context.CancellationToken);

			var namesInProtoItem = new HashSet<string>();
			var stopWatch = Stopwatch.StartNew();
			specificationInBatch = new List<string>();

			context.Logger.Info("Start Specification delete");
			stopWatch.Restart();
			foreach (var item in specificationProperties)
			{
				var name = item.Name;
				namesInProtoItem.Add(name);

				// A feed name with no stored specification is skipped, so specificationInBatch
				// holds only names found both in the feed and in the table.
				if (!specTable.TryGetValue(name, out var specification))
				{
					continue;
				}

				specificationInBatch.Add(specification.Name);
			}

			try
			{
				// Below 1000 kept names, a single BatchDelete removes every row whose name is not
				// in the list. From 1000 up, the names to delete are worked out here and deleted
				// page by page.
				if (specificationInBatch.Count < 1000)
				{
					specRepository.BatchDelete(
						o => !specificationInBatch.Contains(o.Name),
						batchSize,
						timeout);
				}
				else
				{
					// Example: 2000 stored names with 1500 kept leave 500 to delete; with
					// batchSize 600, page 0 deletes all 500 and the later pages are empty.
					for (int index = 0; index < batches; index++)
					{
						// Above the limit, stored names that are no longer in the feed are
						// deleted in pages of batchSize over the same batch count as the
						// properties.
						var specificationsToDeleteInBatch = specTable.Keys
							.Except(specificationInBatch)
							.ToArray()
							.Skip(index * batchSize).Take(batchSize);

						specRepository.BatchDelete(
							o => specificationsToDeleteInBatch.Contains(o.Name),
								batchSize,
								timeout);
					}
				}
			}
			catch (SqlException exception)
			{
				// The error is only logged, and the method goes on to save and log the end of the
				// step.
				context.Logger.Error(exception.ToString());
			}

			await entityManager.UnitOfWork.SaveAsync(context.CancellationToken);
			context.Logger.Info($"End Specification delete, {stopWatch.ElapsedMilliseconds} ms");
		}
	}
}
