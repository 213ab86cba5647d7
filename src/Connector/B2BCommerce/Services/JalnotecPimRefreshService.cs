/*
 * Applies PIM export data sets to commerce entities and translation records. Each audit method
 * reads one named table and creates, updates, deactivates or deletes attribute types, categories
 * and category attribute links, repeating the work for every website listed on a row.
 * ProcessProductDataSet handles categories first, then resolves products through a stored PIM-id
 * lookup, runs a fixed chain of per-table handlers on each product, saves the lookup and finally
 * bulk-loads translations. Entity changes go through the shared entity manager. Product
 * translations are staged in session temp tables over direct SQL connections and merged inside
 * transactions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Extensions;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Data.Repositories.Interfaces;
using System.Reflection;
using System.Linq;
using Microsoft.Data.SqlClient;
using Jalnotec.Core.Interfaces.Providers;
using System.Data.Common;
using Jalnotec.Common.Providers;
using System.Web;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
	/// <summary>
	/// Apart from the replaceable job logger, the class keeps no state between calls; each public
	/// Process method reads its own tables from the data set or refresh context passed in.
	/// </summary>
	internal class JalnotecPimRefreshService : IJalnotecPimRefreshService
	{
		public const string ImageTypeStatic = "Static";
		public const string ImageType360 = "360";

		/// <summary>
		/// Literal text a PIM cell may hold in place of an empty value. Specification values,
		/// parent product numbers and entity-typed property values equal to it, in any case, are
		/// treated as blank.
		/// </summary>
		private const string NullValue = "null";
		private readonly IJalnotecPimRefreshEntityManager jalnotecPimRefreshEntityManager;
		private readonly IntegrationConnectorSettings integrationConnectorSettings;
		private readonly IUnitOfWorkFactory unitOfWorkFactory;
		private readonly IDataAccess pimDbDataAccess;
		/// <summary>
		/// Starts as the no-op logger so logging works before SetJobLogger is called. Every call
		/// site also uses ?., so passing null to SetJobLogger silences logging instead of throwing.
		/// </summary>
		private IJobLogger jobLogger = VoidJobLogger.Default;

		public JalnotecPimRefreshService(
			IJalnotecPimRefreshEntityManager jalnotecPimRefreshEntityManager,
			IntegrationConnectorSettings integrationConnectorSettings,
			IUnitOfWorkFactory unitOfWorkFactory,
			IDataAccess pimDbDataAccess)
		{
			this.jalnotecPimRefreshEntityManager = jalnotecPimRefreshEntityManager;
			this.integrationConnectorSettings = integrationConnectorSettings;
			this.unitOfWorkFactory = unitOfWorkFactory;
			this.pimDbDataAccess = pimDbDataAccess;
		}

		/// <summary>
		/// Rows mapped to _Attribute manage attribute types directly. Other rows set SyncToPim on
		/// the product entity's property configuration. PropertyTranslation rows are applied
		/// afterwards and rely on attribute types created or renamed in the loop.
		/// </summary>
		public void ProcessPropertyAuditDataSet(DataSet dataSet)
		{
			var dataTable = dataSet.Tables["PropertyAudit"];
			if (dataTable == null)
			{
				return;
			}
			// Looked up once per call. Only the non-_Attribute branch uses it, where its Id scopes
			// the PropertyConfiguration lookup.
			var entityConfiguration = this.jalnotecPimRefreshEntityManager.GetEntity<EntityConfiguration>("product");

			jobLogger?.Info("Property Audit job started");

			foreach (DataRow dataRow in dataTable.Rows)
			{
				// The old name identifies the existing attribute type. GetAttributeName picks the
				// display name when the group attributes setting is on, so OldName 'clr_01' with
				// OldDisplayName 'Color' gives 'Color', and 'clr_01' otherwise.
				var attributeName = GetAttributeName(dataRow.ParseColumnValue("OldName", string.Empty), dataRow.ParseColumnValue("OldDisplayName", string.Empty));
				var isDeleted = dataRow.ParseColumnValue("IsDeleted", false);
				var isExternallyManaged = dataRow.ParseColumnValue("IsExternallyManaged", false);
				var mappedToField = dataRow.ParseColumnValue("MappedToField", string.Empty);

				if (mappedToField.EqualsIgnoreCase("_Attribute"))
				{
					if (isDeleted)
					{
						if (jalnotecPimRefreshEntityManager.GetEntity<AttributeType>(attributeName) is { } attributeType)
						{
							// Delete all entities containing references so they don't error out when we try to delete the attribute
							jalnotecPimRefreshEntityManager.ProcessPageBreak();
							// When DeleteEntity returns false, the attribute type is kept but
							// marked inactive, so a type that is not removed still stops being
							// active.
							if (jalnotecPimRefreshEntityManager.DeleteEntity(attributeType))
							{
								jalnotecPimRefreshEntityManager.ProcessPageBreak();
							}
							else
							{
								attributeType.IsActive = false;
							}
						}
					}
					else
					{
						// A renamed attribute is looked up, or created, under its new name. The
						// type stored under the old name is not changed on this path.
						attributeName = GetAttributeName(dataRow.ParseColumnValue("NewName", string.Empty), dataRow.ParseColumnValue("NewDisplayName", string.Empty));
						var attributeType = this.jalnotecPimRefreshEntityManager.GetOrCreateEntity<AttributeType>(attributeName);

						attributeType.IsActive = true;
						attributeType.Name = attributeName;
						attributeType.Label = dataRow.ParseColumnValue("NewDisplayName", string.Empty);
						attributeType.IsFilter = dataRow.ParseColumnValue("IsFilter", false);
						attributeType.IsComparable = dataRow.ParseColumnValue("IsComparable", false);
						attributeType.IsSearchable = dataRow.ParseColumnValue("IsSearchable", false);
						attributeType.IncludeOnProduct = dataRow.ParseColumnValue("IncludeOnProduct", false);
						ProcessAttributeValueChangeHandler.Handle(jalnotecPimRefreshEntityManager, attributeType, dataRow);
					}
				}
				else
				{
					// For properties mapped to a product field, a deleted row with no matching
					// attribute type is skipped entirely. When a type is found, it is deleted or
					// deactivated, and the row still falls through to the SyncToPim update below.
					if (isDeleted)
					{
						// Delete all entities containing references so they don't error out when we try to delete the attribute
						jalnotecPimRefreshEntityManager.ProcessPageBreak();
						if (jalnotecPimRefreshEntityManager.GetEntity<AttributeType>(attributeName) is { } attributeType)
						{
							if (jalnotecPimRefreshEntityManager.DeleteEntity(attributeType))
							{
								jalnotecPimRefreshEntityManager.ProcessPageBreak();
							}
							else
							{
								attributeType.IsActive = false;
							}
						}
						else continue;
					}

					// A missing configuration is only logged, and the audit continues with the
					// next row.
					var propertyConfiguration = jalnotecPimRefreshEntityManager.GetEntity<PropertyConfiguration>(entityConfiguration.Id, mappedToField);
					if (propertyConfiguration == null)
					{
						jobLogger?.Warning($"Could not find mapped property \"{mappedToField}\" for PIM property \"{attributeName}\".");
					}
					else
					{
						// SyncToPim mirrors the row's IsExternallyManaged flag, which defaults to
						// false when the value is absent.
						propertyConfiguration.SyncToPim = isExternallyManaged;
					}
				}
			}
			jobLogger?.Info("Property Audit job finished");

			// Translations run only after the whole audit loop, so attribute types and values
			// created above can be found by name. The final ProcessPageBreak follows both steps.
			ProcessPropertyTranslationTable(dataSet);
			jalnotecPimRefreshEntityManager.ProcessPageBreak();
		}

		public void ProcessPropertyTranslationsDataToTranslationsDictionary()
		{
			// Create/update all translation properties created by PropertyAudit to store business rule.
			jalnotecPimRefreshEntityManager.CreateOrUpdateTranslationPropertiesToTranslationDictionary();
		}

		/// <summary>
		/// Each row carries parallel Websites and WebsiteNames lists and a PIM CategoryTreeId. The
		/// row is applied once per listed website, and the tree id identifies the category within
		/// each website.
		/// </summary>
		public void ProcessCategoryTreeAuditDataSet(DataSet dataSet)
		{
			var dataTable = dataSet.Tables["CategoryTreeAudit"];
			if (dataTable == null)
			{
				return;
			}
			// Captured once, so every category in this run that has no ActivateOn value gets the
			// same timestamp.
			var now = DateTimeProvider.Current.Now;
			foreach (DataRow dataRow in dataTable.Rows)
			{
				var websiteIds = ParseWebsiteIds(dataRow);
				var websiteNames = ParseWebsiteNames(dataRow);

				// A count mismatch aborts the whole job, not just this row, because websites are
				// paired with names by index. For example, two ids and one name throw here.
				if (websiteIds.Length != websiteNames.Length)
				{
					jobLogger?.Fatal("Unable to generate websiteKeyValue due to mismatched count of WebsiteIds and WebsiteNames");
					throw new ArgumentOutOfRangeException(string.Empty, "The count of WebsiteIds and WebsiteNames are not equal");
				}

				foreach (var websiteKeyValuePair in GetWebsiteKeyValuePairs(websiteIds, websiteNames))
				{
					var websiteId = jalnotecPimRefreshEntityManager.GetWebsiteId(websiteKeyValuePair);
					var categoryTreeId = dataRow.ParseColumnValue("CategoryTreeId", Guid.Empty);
					var category = jalnotecPimRefreshEntityManager.GetCategory(websiteId, categoryTreeId);

					if (dataRow.ParseColumnValue("IsDeleted", false))
					{
						if (category != null)
						{
							// To prevent issues with deleting the category with references
							jalnotecPimRefreshEntityManager.DeleteEntity(category);
							jalnotecPimRefreshEntityManager.ProcessPageBreak();
						}
					}
					else
					{
						var name = dataRow.ParseColumnValue("NewName", string.Empty);
						var newParentCategoryId = dataRow.ParseColumnValue<Guid?>("NewParentId", null);
						var parentCategory = newParentCategoryId.HasValue ? this.jalnotecPimRefreshEntityManager.GetCategory(websiteId, newParentCategoryId.Value) : null;
						// Resolution order is by PIM tree id, then by website, parent and name
						// (Guid.Empty as the parent for a root), then a new category for this tree
						// id. An existing category not yet linked to PIM is therefore adopted when
						// its name and parent match.
						category ??= jalnotecPimRefreshEntityManager.GetEntity<Category>(websiteId, parentCategory?.Id ?? Guid.Empty, name) ?? jalnotecPimRefreshEntityManager.CreateCategory(websiteId, categoryTreeId);
						// If the PIM parent has no category in this website yet, a warning is
						// logged and the category is saved as a root, because Parent and ParentId
						// are set to null below.
						if (newParentCategoryId.HasValue && parentCategory is null)
						{
							jobLogger?.Warning("Unable to assign parent category for " + name + "!");
						}
						category.Parent = parentCategory;
						category.ParentId = parentCategory?.Id;

						category.PimCategoryId = categoryTreeId;
						category.Name = name;
						category.ShortDescription = name;
						category.UrlSegment = dataRow.ParseColumnValue("UrlSegment", string.Empty);
						category.SortOrder = dataRow.ParseColumnValue("DisplaySequence", 0);

						// Image fields pass the category's current value as the default, so a row
						// without a value keeps the stored path or alt text.
						category.SmallImagePath = dataRow.ParseColumnValue("ImageUrlSmall", category.SmallImagePath);
						var largeImagePathOriginal = dataRow.ParseColumnValue("ImageUrlLargeOriginal", category.LargeImagePath);
						var largeImagePathLarge = dataRow.ParseColumnValue("ImageUrlLarge", category.LargeImagePath);
						// The original-size URL wins unless it is blank. For example, a blank
						// original and '/l.jpg' as the large URL give '/l.jpg'.
						category.LargeImagePath = largeImagePathOriginal.IsNotBlank() ? largeImagePathOriginal : largeImagePathLarge;

						category.ImageAltText = dataRow.ParseColumnValue("ImageAltText", category.ImageAltText);
						category.ExcludeFromRecommendations = dataRow.ParseColumnValue("ExcludedFromDynamicRecommendations", false);
						category.ActivateOn = dataRow.ParseColumnValue("ActivateOn", now);
						// DeactivateOn defaults to null, so a row without it clears any earlier
						// deactivation date.
						category.DeactivateOn = dataRow.ParseColumnValue<DateTimeOffset?>("DeactivateOn", null);

						category.MetaDescription = dataRow.ParseColumnValue("MetaDescription", string.Empty);
						category.MetaKeywords = dataRow.ParseColumnValue("MetaKeywords", string.Empty);
						category.OpenGraphTitle = dataRow.ParseColumnValue("OpenGraphTitle", string.Empty);
						category.OpenGraphUrl = dataRow.ParseColumnValue("OpenGraphUrl", string.Empty);
						category.OpenGraphImage = dataRow.ParseColumnValue("OpenGraphImage", string.Empty);
						category.PageTitle = dataRow.ParseColumnValue("PageTitle", string.Empty);

						// The description is stored as content in the category's content manager,
						// not as a property.
						jalnotecPimRefreshEntityManager.GetOrCreateContent(category.ContentManager, dataRow.ParseColumnValue("Description", string.Empty));
					}
				}
			}
			jalnotecPimRefreshEntityManager.ProcessPageBreak();
		}

		/// <summary>
		/// Links attribute types to categories, per website, from CategoryTreePropertyAudit rows.
		/// Rows whose category or attribute type cannot be found are skipped without logging.
		/// </summary>
		public void ProcessCategoryTreePropertyAuditDataSet(DataSet dataSet)
		{
			var dataTable = dataSet.Tables["CategoryTreePropertyAudit"];
			if (dataTable == null)
			{
				return;
			}

			foreach (DataRow dataRow in dataTable.Rows)
			{
				var websiteIds = ParseWebsiteIds(dataRow);
				var websiteNames = ParseWebsiteNames(dataRow);

				if (websiteIds.Length != websiteNames.Length)
				{
					jobLogger?.Fatal("Unable to generate websiteKeyValue due to mismatched count of WebsiteIds and WebsiteNames");
					throw new ArgumentOutOfRangeException(string.Empty, "The count of WebsiteIds and WebsiteNames are not equal");
				}

				foreach (var websiteKeyValuePair in GetWebsiteKeyValuePairs(websiteIds, websiteNames))
				{
					var websiteId = jalnotecPimRefreshEntityManager.GetWebsiteId(websiteKeyValuePair);
					var category = this.jalnotecPimRefreshEntityManager.GetCategory(websiteId, dataRow.ParseColumnValue("CategoryTreeId", Guid.Empty));
					if (category == null)
					{
						continue;
					}
					// Uses the same name-or-display-name rule as the property audit, so links find
					// the attribute types created there.
					var attributeTypeName = GetAttributeName(dataRow.ParseColumnValue("PropertyName", string.Empty), dataRow.ParseColumnValue("PropertyDisplayName", string.Empty));

					if (jalnotecPimRefreshEntityManager.GetEntity<AttributeType>(attributeTypeName) is { } attributeType)
					{
						var categoryAttributeType = jalnotecPimRefreshEntityManager.GetEntity<CategoryAttributeType>(category.Id, attributeType.Id);
						if (dataRow.ParseColumnValue("IsDeleted", false))
						{
							if (categoryAttributeType != null)
							{
								// To prevent issues with deleting the entity with references
								jalnotecPimRefreshEntityManager.DeleteEntity(categoryAttributeType);
								jalnotecPimRefreshEntityManager.ProcessPageBreak();
							}
						}
						else
						{
							// A link that is added again is reactivated and gets its sort order
							// refreshed. SortOrder defaults to 0.
							categoryAttributeType ??= jalnotecPimRefreshEntityManager.CreateEntity<CategoryAttributeType>(category.Id, attributeType.Id);

							categoryAttributeType.IsActive = true;
							categoryAttributeType.SortOrder = dataRow.ParseColumnValue("SortOrder", 0);
						}
					}
				}
			}
			this.jalnotecPimRefreshEntityManager.ProcessPageBreak();
		}

		/// <summary>
		/// Order matters here. Categories and their attribute links are processed before products,
		/// so CategoryProduct rows can find categories by PIM id. The lookup is saved only after
		/// the loop has fully enumerated GetProducts, because that iterator fills
		/// updatedPimLookupTracking as it yields.
		/// </summary>
		public async Task ProcessProductDataSet(PimRefreshContext refreshContext)
		{
			var dataSet = refreshContext.CurrentDataset;
			var processedCategories = new List<Category>();
			var categoryDataTable = dataSet.Tables["Category"];

			if (categoryDataTable != null)
			{
				// GetCategories is lazy and yields one category per website of each row. Each
				// website's copy therefore receives the same Category and CategoryAttribute rows.
				foreach (var category in this.GetCategories(categoryDataTable))
				{
					ProcessCategoryDataTable(category, categoryDataTable);
					this.ProcessCategoryAttributeDataTable(category, dataSet.GetDataTable("CategoryAttribute"));
					processedCategories.Add(category);
				}
			}

			var productEntityDefinition = this.jalnotecPimRefreshEntityManager.GetEntityDefinition<Product>();
			var pimDataSet = this.pimDbDataAccess.GetProductLookupDictionary();

			refreshContext.PimDataSet = pimDataSet;

			var updatedPimLookupTracking = new List<ProductLookup>();
			// One context is shared by the style class and trait processing of every product. It
			// carries the whole data set and the job context.
			var context = new ProductStyleClassesAndTraitsContext
			{
				Data = dataSet,
				JalnotecPimRefreshEntityManager = jalnotecPimRefreshEntityManager,
				JobContext = refreshContext.JobContext
			};

			foreach (var product in GetProducts(refreshContext, updatedPimLookupTracking))
			{
				// Handlers run per product in this fixed order: properties, attributes,
				// specifications, related products, images and documents, then style classes and
				// traits, with category membership last.
				ProcessProductPropertyDataTable(product, dataSet.GetDataTable("ProductProperty"), productEntityDefinition);
				ProcessProductAttributeDataTable(product, dataSet.GetDataTable("ProductAttribute"));
				ProcessProductSpecificationDataTable(product, dataSet.GetDataTable("ProductSpecification"));
				ProcessProductRelatedProductDataTable(product, dataSet.GetDataTable("ProductRelatedProduct"));
				ProcessProductImageDataTable(product, dataSet.GetDataTable("ProductImage"));
				ProcessProductDocumentDataTable(product, dataSet.GetDataTable("ProductDocument"));

				Features.RefreshDataFromPim.ProcessStyleClassesAndTraitsHandler.Process(product, context);
				
				ProcessCategoryProductDataTable(product, dataSet.GetDataTable("CategoryProduct"));
			}

			// Clears the job batch once every product has been handled, before lookups are saved
			// and translations are loaded.
			refreshContext.JobContext.ClearJobBatch();

			pimDbDataAccess.SaveProductLookup(updatedPimLookupTracking);
			jalnotecPimRefreshEntityManager.ProcessPageBreak();

			await this.ProcessProductTranslations(dataSet);
		}

		/// <summary>
		/// Collects category text and image alt text translations into one list and writes them in
		/// a single call. Description content is written directly while collecting, so it is saved
		/// even when the list stays empty.
		/// </summary>
		public void ProcessCategoryTranslationDataSet(DataSet dataSet)
		{
			var translations = new List<TranslationProperty>();

			ProcessCategoryTranslations(dataSet, translations, "category");
			ProcessCategoryImageTranslations(dataSet, translations, "category");

			if (translations.Count == 0)
			{
				return;
			}

			jalnotecPimRefreshEntityManager.CreateOrUpdateTranslationProperties(translations);
		}

		public void SetJobLogger(IJobLogger jobLogger)
		{
			this.jobLogger = jobLogger;
		}

		/// <summary>
		/// Attaches the attribute types named by this category's CategoryAttribute rows, matched on
		/// the category's full colon-joined path. SyncCollection always receives the complete list,
		/// which is empty when no rows match.
		/// </summary>
		private void ProcessCategoryAttributeDataTable(Category category, DataTable categoryAttributeDataTable)
		{
			if (categoryAttributeDataTable == null)
			{
				return;
			}

			var categoryAttributeTypes = new List<CategoryAttributeType>();

			foreach (var dataRow in DataRowsForCategory(categoryAttributeDataTable, category))
			{
				var attributeType = jalnotecPimRefreshEntityManager.GetOrCreateEntity<AttributeType>(
						GetAttributeName(dataRow.ParseColumnValue("Name", string.Empty), dataRow.ParseColumnValue("DisplayName", string.Empty)));

				var categoryAttributeType = jalnotecPimRefreshEntityManager.GetOrCreateEntity<CategoryAttributeType>(category.Id, attributeType.Id);
				categoryAttributeTypes.Add(categoryAttributeType);
			}

			this.jalnotecPimRefreshEntityManager.SyncCollection(category.CategoryAttributeTypes, categoryAttributeTypes, true);
		}

		/// <summary>
		/// Works in two SQL sessions. The first stages property, image alt text and specification
		/// name translations and merges them into TranslationProperty. The second stages product
		/// and specification content and inserts Content revisions. Returns early unless all three
		/// tables exist and at least one of them has rows.
		/// </summary>
		private async Task ProcessProductTranslations(DataSet dataSet)
		{
			if (!dataSet.TryGetTableFromDataSet("ProductSpecificationTranslation", false, out var specificationTranslationTable) ||
				!dataSet.TryGetTableFromDataSet("ProductPropertyTranslation", false, out var propertyTranslationTable) ||
				!dataSet.TryGetTableFromDataSet("ProductImageTranslation", false, out var imageTranslationTable))
			{
				return;
			}

			if (!specificationTranslationTable.HasRows() &&
				!propertyTranslationTable.HasRows() &&
				!imageTranslationTable.HasRows())
			{
				return;
			}

			var now = DateTimeProvider.Current.Now;
			// The default persona limits which stored content rows are compared, and it is written
			// on every new content row.
			var unitOfWork = this.unitOfWorkFactory.GetUnitOfWork();
			var defaultPersona = unitOfWork.GetTypedRepository<IPersonaRepository>().GetCachedDefault();

			using (var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString))
			using (var bulkCopy = new SqlBulkCopy(connection))
			using (var command = new SqlCommand() { Connection = connection })
			{
				await connection.OpenAsync();

				// Temp tables belong to this connection's session, so their creation, the bulk
				// copies and the merge script must all run on this one open connection.
				CreateTranslationTempTables(command);
				await command.ExecuteNonQueryAsync();

				if (propertyTranslationTable.HasRows())
				{
					// The temp table's primary key is (ProductNumber, Language, Name), so a
					// repeated combination in the source table makes the bulk copy fail.
					bulkCopy.DestinationTableName = "#ProductPropertyTranslation";
					bulkCopy.ColumnMappings.Clear();
					bulkCopy.ColumnMappings.Add("ProductNumber", "ProductNumber");
					bulkCopy.ColumnMappings.Add("Language", "Language");
					bulkCopy.ColumnMappings.Add("Name", "Name");
					bulkCopy.ColumnMappings.Add("Value", "Value");

					await bulkCopy.WriteToServerAsync(propertyTranslationTable);
				}

				if (imageTranslationTable.HasRows())
				{
					// Image rows get the constant PropertyName 'altText' so they land in the
					// generic Name column. The column is added to the data set's own table, which
					// therefore stays changed for later readers.
					imageTranslationTable.Columns.Add(new DataColumn("PropertyName", typeof(string)));
					foreach (DataRow row in imageTranslationTable.Rows)
					{
						row["PropertyName"] = "altText";
					}

					bulkCopy.DestinationTableName = "#ProductImagePropertyTranslation";
					bulkCopy.ColumnMappings.Clear();
					bulkCopy.ColumnMappings.Add("ProductNumber", "ProductNumber");
					bulkCopy.ColumnMappings.Add("Language", "Language");
					bulkCopy.ColumnMappings.Add("Name", "ImageName");
					bulkCopy.ColumnMappings.Add("PropertyName", "Name");
					bulkCopy.ColumnMappings.Add("AltText", "Value");

					await bulkCopy.WriteToServerAsync(imageTranslationTable);
				}

				if (specificationTranslationTable.HasRows())
				{
					// Specification rows become 'name' translations with TranslatedName as the
					// value. Their TranslatedContent column is used by the content pass below.
					specificationTranslationTable.Columns.Add(new DataColumn("PropertyName", typeof(string)));
					foreach (DataRow row in specificationTranslationTable.Rows)
					{
						row["PropertyName"] = "name";
					}

					bulkCopy.DestinationTableName = "#ProductSpecificationPropertyTranslation";
					bulkCopy.ColumnMappings.Clear();
					bulkCopy.ColumnMappings.Add("ProductNumber", "ProductNumber");
					bulkCopy.ColumnMappings.Add("Language", "Language");
					bulkCopy.ColumnMappings.Add("Name", "SpecificationName");
					bulkCopy.ColumnMappings.Add("PropertyName", "Name");
					bulkCopy.ColumnMappings.Add("TranslatedName", "Value");

					await bulkCopy.WriteToServerAsync(specificationTranslationTable);
				}

				// Loads the merge script. It runs inside a transaction, so the resolve step, the
				// temp table drops and the MERGE commit together.
				CreateTranslationProperty(command);

				using var transaction = connection.BeginTransaction();
				// A command on a connection with an open local transaction must carry that
				// transaction before it can execute.
				command.Transaction = transaction;
				// @now stamps ModifiedOn on the translation rows that are updated or inserted.
				command.Parameters.AddWithValue("now", now);
				await command.ExecuteNonQueryAsync();
				transaction.Commit();
			}

			// while we're looking at just the specification content translations in the before/after dataset context it
			// is a little easier to just to the content translation here
			using (var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString))
			using (var bulkCopy = new SqlBulkCopy(connection))
			using (var command = new SqlCommand() { Connection = connection })
			{
				// A second connection opens a new session, so the earlier temp tables are gone and
				// new staging tables are created.
				await connection.OpenAsync();

				CreateSpecificationTempTables(command);
				await command.ExecuteNonQueryAsync();

				// The table is used twice: first to stage ProductContent translations, then
				// cleared and given new columns to stage Content revisions.
				using var table = new DataTable();
				table.Columns.AddRange(new[]
				{
					new DataColumn("ProductNumber", typeof(string)),
					new DataColumn("Language", typeof(string)),
					new DataColumn("Value", typeof(string)) { AllowDBNull = true }
				});

				// Only the ProductContent rows of the property translations are staged as
				// product-level content. The whole specification table is then copied as
				// specification content, keyed by specification name.
				foreach (DataRow row in propertyTranslationTable.Rows)
				{
					if (!row.Field<string>("Name").EqualsIgnoreCase("ProductContent"))
					{
						continue;
					}

					var newRow = table.NewRow();
					newRow["ProductNumber"] = row["ProductNumber"];
					newRow["Language"] = row["Language"];
					newRow["Value"] = row["Value"];
					table.Rows.Add(newRow);
				}

				if (table.Rows.Count > 0)
				{
					bulkCopy.DestinationTableName = "#ProductContentTranslation";
					bulkCopy.ColumnMappings.Clear();
					bulkCopy.ColumnMappings.Add("ProductNumber", "ProductNumber");
					bulkCopy.ColumnMappings.Add("Language", "Language");
					bulkCopy.ColumnMappings.Add("Value", "Value");
					await bulkCopy.WriteToServerAsync(table);
				}
				table.Rows.Clear();
				table.Columns.Clear();

				// Every specification translation row is copied, using TranslatedContent as the
				// value and Name as the specification name.
				if (specificationTranslationTable.Rows.Count > 0)
				{
					// But we also need the content translations that were not actually in the PIM data file
					bulkCopy.DestinationTableName = "#ProductSpecificationContentTranslation";
					bulkCopy.ColumnMappings.Clear();
					bulkCopy.ColumnMappings.Add("ProductNumber", "ProductNumber");
					bulkCopy.ColumnMappings.Add("Language", "Language");
					bulkCopy.ColumnMappings.Add("Name", "SpecificationName");
					bulkCopy.ColumnMappings.Add("TranslatedContent", "Value");
					await bulkCopy.WriteToServerAsync(specificationTranslationTable);
				}

				// We have to determine those translations that are _new_ versus
				// just updates
				ReadTranslationHtmlContent(command);
				// Parameters accumulate on this command, so @defaultPersonaId is still bound when
				// the final content script runs.
				command.Parameters.AddWithValue("defaultPersonaId", defaultPersona.Id);

				// Keyed by content manager and language, so only the highest stored revision of
				// each pair is compared. For example, revisions 1 and 3 of the same pair keep 3.
				var content = new Dictionary<(Guid contentManagerId, Guid languageId), (int revision, string html, string newHtml)>();
				using (var reader = await command.ExecuteReaderAsync())
				{
					if (reader.HasRows)
					{
						while (await reader.ReadAsync())
						{
							var contentManagerId = reader.GetGuid(0);
							var html = reader.GetStringValue(1);
							var newHtml = reader.GetStringValue(2);
							var revision = reader.GetInt32(3);
							var languageId = reader.GetGuid(4);

							var key = (contentManagerId, languageId);
							if (!content.TryGetValue(key, out var current))
							{
								content.Add(key, (revision, html, newHtml));
							}
							else if (current.revision < revision)  // we do want to move forward with the highest revision...
							{
								content[key] = (revision, html, newHtml);
							}
						}
					}
				}

				table.Columns.AddRange(new[]
				{
					new DataColumn("ContentManagerId", typeof(Guid)),
					new DataColumn("Html", typeof(string)),
					new DataColumn("Revision", typeof(int)),
					new DataColumn("LanguageId", typeof(Guid))
				});

				foreach (var kvp in content)
				{
					// Skips pairs whose stored HTML already equals the decoded incoming value.
					// Stored '<b>x</b>' and incoming '&lt;b&gt;x&lt;/b&gt;' decode to the same
					// text, so no revision is added.
					if (kvp.Value.html == HttpUtility.HtmlDecode(kvp.Value.newHtml))
					{
						continue;
					}

					var newRow = table.NewRow();
					newRow["ContentManagerId"] = kvp.Key.contentManagerId;
					newRow["Html"] = kvp.Value.newHtml ?? string.Empty;
					// The new revision follows the highest one found. A stored revision 3 produces
					// a row with revision 4.
					newRow["Revision"] = kvp.Value.revision + 1;
					newRow["LanguageId"] = kvp.Key.languageId;
					table.Rows.Add(newRow);
				}

				// Written even when no rows changed, because the script below always reads and
				// then drops #Content.
				bulkCopy.DestinationTableName = "#Content";
				bulkCopy.ColumnMappings.Clear();
				bulkCopy.ColumnMappings.Add("ContentManagerId", "ContentManagerId");
				bulkCopy.ColumnMappings.Add("Html", "Html");
				bulkCopy.ColumnMappings.Add("Revision", "Revision");
				bulkCopy.ColumnMappings.Add("LanguageId", "LanguageId");
				await bulkCopy.WriteToServerAsync(table);
				table.Rows.Clear();
				table.Columns.Clear();

				// The script first inserts revision 1 for pairs that have no Content row in that
				// language, then inserts the revisions staged in #Content. Both inserts use the
				// @defaultPersonaId bound above.
				CreateTranslatedContentTables(command);

				using var transaction = connection.BeginTransaction();
				command.Transaction = transaction;
				command.Parameters.AddWithValue("now", now);
				// No admin user is recorded for these revisions, so both admin profile columns get
				// NULL.
				command.Parameters.AddWithValue("currentAdminUserId", DBNull.Value);
				await command.ExecuteNonQueryAsync();
				transaction.Commit();
			}
		}

		/// <summary>
		/// Maps each ProductProperty row of this product onto the entity definition. ProductContent
		/// becomes the product's content, custom properties are stored as strings and other
		/// properties as the resolved value. Names with no matching definition are ignored.
		/// </summary>
		private void ProcessProductPropertyDataTable(Product product, DataTable productPropertyDataTable, EntityDefinitionDto productEntityDefinition)
		{
			if (productPropertyDataTable == null)
			{
				return;
			}

			// Materialized so the same list can be passed to GetPropertyValue, which searches it
			// for the Brand row.
			var dataRows = DataRowsForProduct(productPropertyDataTable, product).ToList();
			foreach (var dataRow in dataRows)
			{
				var propertyName = GetPropertyName(dataRow);
				var propertyDefinition = productEntityDefinition.Properties.FirstOrDefault(o => o.Name.EqualsInsensitive(propertyName));

				if (propertyDefinition != null)
				{
					var value = this.GetPropertyValue(productEntityDefinition, propertyDefinition, dataRow, dataRows);

					if (propertyDefinition.PropertyType == typeof(ContentManager))
					{
						jalnotecPimRefreshEntityManager.GetOrCreateContent(product.ContentManager, value?.ToString() ?? string.Empty);
					}
					else if (propertyDefinition.IsCustomProperty)
					{
						product.SetProperty(propertyName, value?.ToString());
					}
					else
					{
						product.SetPropertyValueForProduct(propertyName, value);
					}
				}
			}
		}

		/// <summary>
		/// Builds the product's attribute values from its ProductAttribute rows, refreshing each
		/// attribute type's label and flags from the row as it goes.
		/// </summary>
		private void ProcessProductAttributeDataTable(Product product, DataTable productAttributeDataTable)
		{
			if (productAttributeDataTable == null)
			{
				return;
			}

			var rowsToRemove = new List<DataRow>();

			// Rows whose Value is empty or DBNull are removed from the shared table, since
			// DBNull.ToString() is empty. The first product's call therefore prunes the table for
			// all later products.
			foreach (DataRow row in productAttributeDataTable.Rows)
			{
				if (string.IsNullOrEmpty(row["Value"].ToString()))
					rowsToRemove.Add(row);
			}

			foreach (var row in rowsToRemove)
			{
				productAttributeDataTable.Rows.Remove(row);
			}

			productAttributeDataTable.AcceptChanges();
			var processedAttributeValues = new List<AttributeValue>();

			foreach (var dataRow in DataRowsForProduct(productAttributeDataTable, product))
			{
				// The same attribute type can appear on many rows and products. Its label and
				// flags are overwritten by each row, so the last row processed sets them.
				var attributeType = jalnotecPimRefreshEntityManager.GetOrCreateEntity<AttributeType>(
					GetAttributeName(dataRow.ParseColumnValue("Name", string.Empty), dataRow.ParseColumnValue("DisplayName", string.Empty)));

				attributeType.Label = dataRow.ParseColumnValue("DisplayName", string.Empty);
				attributeType.IsFilter = dataRow.ParseColumnValue("IsFilter", false);
				attributeType.IsComparable = dataRow.ParseColumnValue("IsComparable", false);
				attributeType.IsSearchable = dataRow.ParseColumnValue("IsSearchable", false);
				attributeType.IncludeOnProduct = dataRow.ParseColumnValue("IncludeOnProduct", false);

				var attributeValue = jalnotecPimRefreshEntityManager.GetOrCreateAttributeValue(attributeType.Id, dataRow.ParseColumnValue("Value", string.Empty));

				processedAttributeValues.Add(attributeValue);
			}

			jalnotecPimRefreshEntityManager.SyncCollection(product.AttributeValues, processedAttributeValues, false);
		}

		/// <summary>
		/// A blank or 'null' value deactivates an existing product-level specification (null
		/// category) and leaves it out of the processed list. Other rows create or update the
		/// specification and write the value as its content.
		/// </summary>
		private void ProcessProductSpecificationDataTable(Product product, DataTable productSpecificationDataTable)
		{
			if (productSpecificationDataTable == null)
			{
				return;
			}

			var processedSpecifications = new List<Specification>();

			foreach (var dataRow in DataRowsForProduct(productSpecificationDataTable, product))
			{
				var specificationName = dataRow.ParseColumnValue("Name", string.Empty);
				var specificationValue = dataRow.ParseColumnValue("Value", string.Empty);

				if (specificationValue.IsBlank() || specificationValue.EqualsIgnoreCase(NullValue))
				{
					var specification = jalnotecPimRefreshEntityManager.GetEntity<Specification>(product.Id, null, specificationName);
					if (specification != null)
					{
						specification.IsActive = false;
					}
				}
				else
				{
					var specification = jalnotecPimRefreshEntityManager.GetOrCreateEntity<Specification>(product.Id, null, specificationName);

					specification.SortOrder = dataRow.ParseColumnValue("SortOrder", 0);
					specification.Description = dataRow.ParseColumnValue("Description", string.Empty);

					// The value is also written into the specification's content manager, which is
					// what the content translation pass later compares against.
					this.jalnotecPimRefreshEntityManager.GetOrCreateContent(specification.ContentManager, dataRow.ParseColumnValue("Value", string.Empty));

					processedSpecifications.Add(specification);
				}
			}

			this.jalnotecPimRefreshEntityManager.SyncCollection(product.Specifications, processedSpecifications, true);
		}

		/// <summary>
		/// Each row links the product to a related product by number, creating either product if
		/// needed. The relationship name is stored as a value of the ProductRelationship system
		/// list.
		/// </summary>
		private void ProcessProductRelatedProductDataTable(Product product, DataTable productRelatedProductDataTable)
		{
			if (productRelatedProductDataTable == null)
			{
				return;
			}

			var productRelatedProducts = new List<ProductRelatedProduct>();

			foreach (var dataRow in DataRowsForProduct(productRelatedProductDataTable, product))
			{
				var relatedProduct = this.jalnotecPimRefreshEntityManager.GetOrCreateProduct(dataRow.ParseColumnValue("RelatedProductNumber", string.Empty));
				var systemList = jalnotecPimRefreshEntityManager.GetOrCreateEntity<SystemList>("ProductRelationship");
				var systemListValue = jalnotecPimRefreshEntityManager.GetOrCreateEntity<SystemListValue>(systemList.Id, dataRow.ParseColumnValue("Name", string.Empty));

				var productRelatedProduct = jalnotecPimRefreshEntityManager.GetOrCreateEntity<ProductRelatedProduct>(product.Id, relatedProduct.Id, systemListValue.Id);
				productRelatedProducts.Add(productRelatedProduct);
			}

			jalnotecPimRefreshEntityManager.SyncCollection(product.ProductRelatedProducts, productRelatedProducts, true);
		}

		/// <summary>
		/// Images are keyed by product and SortOrder, which is 99 when absent, so two rows with the
		/// same sort order update a single image.
		/// </summary>
		private void ProcessProductImageDataTable(Product product, DataTable productImageDataTable)
		{
			if (productImageDataTable == null)
			{
				return;
			}

			// For any AssetType containing '360', ignoring case, the medium URL is replaced with
			// the original URL. This runs over the whole shared table, not just this product's
			// rows.
			foreach (DataRow row in productImageDataTable.Rows)
			{
				if (row["AssetType"].ToString().ContainsCaseInsensitive(ImageType360))
				{
					row["UrlMedium"] = row["UrlOriginal"].ToString();
				}
			}
			productImageDataTable.AcceptChanges();

			var productImages = new List<ProductImage>();

			foreach (var dataRow in DataRowsForProduct(productImageDataTable, product))
			{
				var productImage = jalnotecPimRefreshEntityManager.GetOrCreateEntity<ProductImage>(product.Id, dataRow.ParseColumnValue("SortOrder", 99));

				productImage.Name = dataRow.ParseColumnValue("Name", string.Empty);
				productImage.SmallImagePath = dataRow.ParseColumnValue("UrlSmall", string.Empty);
				productImage.MediumImagePath = dataRow.ParseColumnValue("UrlMedium", string.Empty);
				productImage.LargeImagePath = dataRow.ParseColumnValue("UrlLarge", string.Empty);
				productImage.AltText = dataRow.ParseColumnValue("AltText", string.Empty);
				// Only an AssetType of exactly 'image', ignoring case, is stored as Static; any
				// other value, including blank, is stored as 360.
				productImage.ImageType = dataRow.ParseColumnValue("AssetType", string.Empty).EqualsInsensitive("image") ? ImageTypeStatic : ImageType360;

				productImages.Add(productImage);
			}

			this.jalnotecPimRefreshEntityManager.SyncCollection(product.ProductImages, productImages, true);
		}

		/// <summary>
		/// Documents are keyed by product and Name. A non-empty DisplayName first overwrites Name
		/// across the shared table, so the display name becomes the key.
		/// </summary>
		private void ProcessProductDocumentDataTable(Product product, DataTable productDocumentDataTable)
		{
			if (productDocumentDataTable == null)
			{
				return;
			}

			foreach (DataRow row in productDocumentDataTable.Rows)
			{
				if (!string.IsNullOrEmpty(row["DisplayName"].ToString()))
				{
					row["Name"] = row["DisplayName"].ToString();
				}
			}
			productDocumentDataTable.AcceptChanges();

			var productDocuments = new List<Document>();

			foreach (var dataRow in DataRowsForProduct(productDocumentDataTable, product))
			{
				var productDocument = this.jalnotecPimRefreshEntityManager.GetOrCreateEntity<Document>(product.Id, dataRow.ParseColumnValue("Name", string.Empty));

				productDocument.Description = dataRow.ParseColumnValue("Description", string.Empty);
				productDocument.FilePath = dataRow.ParseColumnValue("ExternalFileUrl", string.Empty);

				var language = dataRow.ParseColumnValue("Language", string.Empty);

				// A blank Language leaves the document without a language. A non-blank code is
				// resolved through GetLanguage.
				productDocument.LanguageId = !string.IsNullOrEmpty(language) ? this.jalnotecPimRefreshEntityManager.GetLanguage(language).Id : null;

				productDocument.DocumentType = dataRow.ParseColumnValue("Type", string.Empty);
				productDocument.ParentTable = "Product";

				productDocuments.Add(productDocument);
			}

			jalnotecPimRefreshEntityManager.SyncCollection(product.Documents, productDocuments, true);
		}

		/// <summary>
		/// Assigns the product to every category that carries the row's PIM category id, which can
		/// be several when one tree node exists in more than one website. Ids with no category are
		/// logged and skipped.
		/// </summary>
		private void ProcessCategoryProductDataTable(Product product, DataTable categoryProductDataTable)
		{
			if (categoryProductDataTable == null)
			{
				return;
			}

			var categoryProducts = new List<Category>();

			foreach (var dataRow in DataRowsForProduct(categoryProductDataTable, product))
			{
				var pimCategoryId = dataRow.ParseColumnValue("CategoryTreeId", Guid.NewGuid());
				var categories = jalnotecPimRefreshEntityManager.GetCategoriesByPimCategoryId(pimCategoryId);

				if (categories.Count == 0)
				{
					this.jobLogger?.Warning($"Unable to find any Categories within Commerce for PIMCategoryId: {pimCategoryId}");
					continue;
				}

				categoryProducts.AddRange(categories);
			}

			jalnotecPimRefreshEntityManager.SyncCollection(product.Categories, categoryProducts, false);
		}

		/// <summary>
		/// Yields one category per website for each Category row, in CategoryName order. A path
		/// such as 'A' sorts before 'A:B', because a prefix sorts first.
		/// </summary>
		private IEnumerable<Category> GetCategories(DataTable categoryDataTable)
		{
			if (categoryDataTable == null)
			{
				yield break;
			}

			var categories = categoryDataTable.AsEnumerable().OrderBy(o => o["CategoryName"]);
			foreach (var dataRow in categories)
			{
				var categoryName = dataRow.ParseColumnValue("CategoryName", string.Empty);
				var websiteIds = ParseWebsiteIds(dataRow);
				var websiteNames = ParseWebsiteNames(dataRow);

				if (websiteIds.Length != websiteNames.Length)
				{
					jobLogger?.Fatal("Unable to generate websiteKeyValue due to mismatched count of WebsiteIds and WebsiteNames");
					throw new ArgumentOutOfRangeException(string.Empty, "The count of WebsiteIds and WebsiteNames are not equal");
				}

				var websiteKeyValuePairs = GetWebsiteKeyValuePairs(websiteIds, websiteNames);
				var pimCategoryId = dataRow.ParseColumnValue("CategoryTreeId", Guid.Empty);

				foreach (var websiteKeyValuePair in websiteKeyValuePairs)
				{
					var websiteId = jalnotecPimRefreshEntityManager.GetWebsiteId(websiteKeyValuePair);
					yield return this.jalnotecPimRefreshEntityManager.GetOrCreateCategory(websiteId, categoryName, pimCategoryId);
				}
			}
		}

		/// <summary>
		/// Lazily resolves each product in CurrentProductIdsByProductNumber against the stored PIM
		/// lookup and records a ProductLookup for each one. Nothing is yielded when the context or
		/// its current product map is null.
		/// </summary>
		private IEnumerable<Product> GetProducts(PimRefreshContext pimRefreshContext, List<ProductLookup> updatedPimLookupTracking)
		{
			if (pimRefreshContext != null && pimRefreshContext.CurrentProductIdsByProductNumber != null)
			{
				var productNumbersWithPimId = pimRefreshContext.CurrentProductIdsByProductNumber;
				var pimLookupTable = pimRefreshContext.StoredPimProductIdsByProductNumber;
				var pimProductTable = pimRefreshContext.CurrentDataset.Tables["Product"] ?? new DataTable();

				foreach (var productNumberWithPimId in productNumbersWithPimId)
				{
					var productIdInPim = productNumberWithPimId.Value;
					var productName = productNumberWithPimId.Key;
					var isNewMapping = false;
					var productNameToDelete = productName;

					// The productNumbersWithPimId CANNOT be used for deleting IDs, but its the easiest way to get
					// the number from the ID since commerce expects the .ErpNumber to be the ProductNumber
					if (!pimLookupTable.TryGetValue(productName, out _))
					{
						// When the number is not stored, a stored entry with the same PIM id marks
						// a renamed product: stored ('P-1', g) and current ('P-1A', g) give
						// productNameToDelete 'P-1'. With no match, FirstOrDefault returns the
						// default pair, whose Value is Guid.Empty, and the product is flagged as a
						// new mapping.
						var lookupWithSamePimId = pimLookupTable.FirstOrDefault(o => o.Value.Equals(productIdInPim));

						isNewMapping = lookupWithSamePimId.Value.Equals(Guid.Empty);
						productNameToDelete = lookupWithSamePimId.Key;
					}

					updatedPimLookupTracking.Add(new ProductLookup
					{
						PimProductId = productIdInPim,
						ProductName = productName,
						IsNewMapping = isNewMapping,
					});

					// New mappings are found or created by number only. Otherwise, the PIM id and
					// the previous number are passed along as well.
					var product = isNewMapping
						? this.jalnotecPimRefreshEntityManager.GetOrCreateProduct(productName)
						: this.jalnotecPimRefreshEntityManager.GetOrCreateProduct(productName, productIdInPim, productNameToDelete);

					// ErpNumber must be set first, because ProcessAdditionalProductTableData finds
					// this product's Product row by matching it.
					product.ErpNumber = productName;
					ProcessAdditionalProductTableData(product, pimProductTable, pimRefreshContext);

					yield return product;
				}
			}
		}

		/// <summary>
		/// Copies the first matching Product row onto the product and records its variant type in
		/// the job context. Returns without changes when the table has no row for this product.
		/// </summary>
		private void ProcessAdditionalProductTableData(
			Product product,
			DataTable pimProductTableData,
			PimRefreshContext refreshContext)
		{
			var pimProductRow = DataRowsForProduct(pimProductTableData, product).FirstOrDefault();

			if (pimProductRow == null)
			{
				return;
			}

			// ProductNumber matched ErpNumber ignoring case, so this can change only the letter
			// case of the number. It also sets Name to the same value.
			product.ErpNumber = product.Name = pimProductRow.ParseColumnValue("ProductNumber", string.Empty);
			product.ShortDescription = pimProductRow.ParseColumnValue("ProductTitle", string.Empty);
			product.UrlSegment = pimProductRow.ParseColumnValue("UrlSegment", string.Empty);
			product.DeactivateOn = pimProductRow.ParseColumnValue<DateTimeOffset?>("DeactivateOn", null);

			refreshContext.JobContext.AddVariantTypeForProductNumber(
				product.ErpNumber,
				pimProductRow.ParseColumnValue<Guid?>("VariantTypeId", null));

			var parent = pimProductRow.ParseColumnValue("Parent", string.Empty);
			// A blank or 'null' parent clears StyleParentId. Otherwise, the parent product is
			// found or created by its number.
			if (parent.IsBlank() || parent.EqualsIgnoreCase(NullValue))
			{
				product.StyleParentId = null;
			}
			else
			{
				var parentProduct = this.jalnotecPimRefreshEntityManager.GetOrCreateProduct(parent);

				product.StyleParent = parentProduct;
				product.StyleParentId = parentProduct.Id;
			}
		}

		/// <summary>
		/// Converts a property row's Value string into what the definition's type needs. Entity
		/// types with blank or 'null' values give null. Vendor, Brand and ProductLine values are
		/// found or created, ReplacementProduct resolves to a product, and anything else stays the
		/// raw string.
		/// </summary>
		private object GetPropertyValue(EntityDefinitionDto entityDefinition, PropertyDefinitionDto propertyDefinition, DataRow propertyDataRow, List<DataRow> propertyDataRows)
		{
			var value = propertyDataRow.ParseColumnValue("Value", string.Empty);

			if (null == propertyDefinition)
			{
				return null;
			}

			if (typeof(EntityBase).IsAssignableFrom(propertyDefinition.PropertyType) && (value.IsBlank() || value.EqualsIgnoreCase(NullValue)))
			{
				return null;
			}

			if (propertyDefinition.PropertyType == typeof(Vendor))
			{
				var vendor = this.jalnotecPimRefreshEntityManager.GetOrCreateEntity<Vendor>(value);
				// The vendor's display name is set to its vendor number.
				vendor.Name = vendor.VendorNumber;
				return vendor;
			}

			if (propertyDefinition.PropertyType == typeof(Brand))
			{
				return this.jalnotecPimRefreshEntityManager.GetOrCreateBrand(value);
			}

			if (propertyDefinition.PropertyType == typeof(ProductLine))
			{
				// A product line belongs to a brand, so the same product's Brand row (exact name
				// match) is resolved recursively. No brand means no product line.
				var brandRow = propertyDataRows.FirstOrDefault(o => o.Field<string>("Name") == "Brand");
				var brandDefinition = entityDefinition.Properties.FirstOrDefault(o => o.Name.EqualsInsensitive("Brand"));
				var brand = (Brand)this.GetPropertyValue(entityDefinition, brandDefinition, brandRow, propertyDataRows);

				if (brand == null)
				{
					return null;
				}

				var productLine = this.jalnotecPimRefreshEntityManager.GetOrCreateEntity<ProductLine>(brand.Id, value);
				// The line's URL segment follows its name.
				productLine.UrlSegment = productLine.Name;
				return productLine;
			}

			if (propertyDefinition.Name.EqualsInsensitive("ReplacementProduct"))
			{
				return this.jalnotecPimRefreshEntityManager.GetOrCreateProduct(value);
			}

			return value;
		}

		/// <summary>
		/// Chooses the PIM display name or the internal name as the attribute type key, depending
		/// on the connector's group attributes setting. The property audit, category attribute and
		/// product attribute lookups all go through it.
		/// </summary>
		private string GetAttributeName(string name, string displayName) =>
			this.integrationConnectorSettings.JalnotecPimGroupAttributes
				? displayName
				: name;

		/// <summary>
		/// Turns PropertyTranslation rows into translation records. A Key of 'displayname'
		/// translates the attribute type's label; any other Key must exactly equal an existing
		/// attribute value and translates that value. Rows with no property name, an unknown type,
		/// an unknown language or an unmatched value are skipped.
		/// </summary>
		private void ProcessPropertyTranslationTable(DataSet dataSet)
		{
			if (!dataSet.TryGetTableFromDataSet("PropertyTranslation", true, out var translationTable))
			{
				return;
			}

			this.jobLogger?.Info("Property Audit Translations job started");

			var propertyTranslations = new List<TranslationProperty>();
			var customPropertyTranslations = new List<TranslationProperty>();

			foreach (DataRow row in translationTable.Rows)
			{
				var propertyName = row.ParseColumnValue("PropertyName", string.Empty);
				if (string.IsNullOrEmpty(propertyName))
				{
					continue;
				}

				// Looked up by PropertyName as given, without going through GetAttributeName.
				var attributeType = jalnotecPimRefreshEntityManager.GetEntity<AttributeType>(propertyName);

				if (attributeType is null)
				{
					jobLogger?.Warning($"Could not find AttributeType for PIM property \"{propertyName}\".");
					continue;
				}

				// A row in a language code the store does not know is skipped.
				var language = jalnotecPimRefreshEntityManager.GetEntity<Language>(row.ParseColumnValue("Language", string.Empty));
				if (language is null)
				{
					jobLogger?.Warning($"Could not find Language \"{row.ParseColumnValue("Language", string.Empty)}\" for PIM property \"{propertyName}\".");
					continue;
				}

				var key = row.ParseColumnValue("Key", string.Empty);
				if (key.EqualsIgnoreCase("displayname"))
				{
					CreateTranslationProperty("attributeType", "label", attributeType.Id, language.Id, row, propertyTranslations);
				}
				else
				{
					// The Key is compared with == here, so the match is exact and case-sensitive.
					var attributeValue = attributeType.AttributeValues.FirstOrDefault(o => o.Value == key);

					if (attributeValue is null)
					{
						jobLogger?.Warning($"Unable to find attribute value {key}");
						continue;
					}

					CreateTranslationProperty("attributeValue", "value", attributeValue.Id, language.Id, row, propertyTranslations);
				}
			}

			jobLogger?.Info("Property Audit Translations job finished");

			jalnotecPimRefreshEntityManager.CreateOrUpdateTranslationProperties(propertyTranslations);
		}


		/// <summary>
		/// Each row fans out to every category with its PIM category id. Blank columns produce no
		/// translation, and the description is written as content for that language.
		/// </summary>
		private void ProcessCategoryTranslations(DataSet dataSet, List<TranslationProperty> translations, string parentTable)
		{
			if (!dataSet.TryGetTableFromDataSet("CategoryTranslation", true, out var translationTable))
			{
				return;
			}

			foreach (DataRow row in translationTable.Rows)
			{
				var pimCategoryId = row.ParseColumnValue("CategoryId", Guid.Empty);
				var categories = this.jalnotecPimRefreshEntityManager.GetCategoriesByPimCategoryId(pimCategoryId);
				var languageId = this.jalnotecPimRefreshEntityManager.GetLanguage(row.ParseColumnValue("Language", string.Empty)).Id;

				foreach (var category in categories)
				{
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "Name");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "UrlSegment");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "PageTitle");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "MetaDescription");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "MetaKeywords");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "OpenGraphTitle");
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "OpenGraphUrl");
					this.jalnotecPimRefreshEntityManager.GetOrCreateContent(category.ContentManager, row.ParseColumnValue("Description", string.Empty), languageId);
				}
			}
		}

		/// <summary>
		/// Adds an alt text translation for every category sharing the row's PIM category id.
		/// </summary>
		private void ProcessCategoryImageTranslations(DataSet dataSet, List<TranslationProperty> translations, string parentTable)
		{
			if (!dataSet.TryGetTableFromDataSet("CategoryImageTranslation", true, out var translationTable))
			{
				return;
			}

			foreach (DataRow row in translationTable.Rows)
			{
				var pimCategoryId = row.ParseColumnValue("CategoryId", Guid.Empty);
				var categories = jalnotecPimRefreshEntityManager.GetCategoriesByPimCategoryId(pimCategoryId);
				var languageId = this.jalnotecPimRefreshEntityManager.GetLanguage(row.ParseColumnValue("Language", string.Empty)).Id;

				foreach (var category in categories)
				{
					MapTranslationProperty(translations, category.Id, parentTable, languageId, row, "AltText");
				}
			}
		}

		// ReSharper disable once InconsistentNaming
		private static void CreateTranslationProperty(string parentTable, string name, Guid parentId, Guid languageId, DataRow propertyTranslationRow,
			List<TranslationProperty> translationProperties)
		{
			// The created and modified stamps share one local-time value and the 'PIM' author. The
			// translated text comes from the row's Value column.
			const string createdAndModifiedBy = "PIM";

			var timestamp = DateTime.Now;

			var translationProperty = new TranslationProperty
			{
				ParentTable = parentTable,
				ParentId = parentId,
				Name = name,
				TranslatedValue = propertyTranslationRow.ParseColumnValue("Value", string.Empty),
				LanguageId = languageId,
				CreatedBy = createdAndModifiedBy,
				CreatedOn = timestamp,
				ModifiedBy = createdAndModifiedBy,
				ModifiedOn = timestamp
			};

			translationProperties.Add(translationProperty);
		}

		/// <summary>
		/// Builds the colon-joined path from the root down. For example, Leaf under Child under
		/// Root gives 'Root:Child:Leaf'.
		/// </summary>
		private static string GetCategoryName(Category category)
		{
			var categoryName = string.Empty;

			while (category != null)
			{
				categoryName = category.Name + (string.IsNullOrEmpty(categoryName) ? string.Empty : ":" + categoryName);
				category = category.Parent;
			}

			return categoryName;
		}

		/// <summary>
		/// Pairs ids and names by position, so callers check that the lengths are equal first. Ids
		/// 'g1,g2' with names 'Main~Outlet' give (g1, Main) and (g2, Outlet).
		/// </summary>
		private static IEnumerable<KeyValuePair<Guid, string>> GetWebsiteKeyValuePairs(Guid[] websiteIds, string[] websiteNames)
		{
			return Enumerable.Range(0, websiteIds.Length).Select(i => new KeyValuePair<Guid, string>(websiteIds[i], websiteNames[i]));
		}

		internal static readonly char[] websiteIdSeparator = { ',' };

		internal static readonly char[] websiteNameSeparator = { '~' };
		/// <summary>
		/// Matches ErpNumber ignoring case. The result is lazy and re-runs the filter on every
		/// enumeration.
		/// </summary>
		internal static EnumerableRowCollection<DataRow> DataRowsForProduct(DataTable dataTable, Product product)
		{
			return dataTable.AsEnumerable().Where(o => product.ErpNumber.EqualsIgnoreCase(o.ParseColumnValue("ProductNumber", string.Empty)));
		}

		/// <summary>
		/// Matches the category's full path exactly, with case, and recomputes the path for each
		/// row.
		/// </summary>
		private static EnumerableRowCollection<DataRow> DataRowsForCategory(DataTable dataTable, Category category) =>
			dataTable.AsEnumerable().Where(o => o.ParseColumnValue("CategoryName", string.Empty) == GetCategoryName(category));
		/// <summary>
		/// Empty entries are dropped, so 'g1,,g2' gives two ids. An entry that is not a GUID makes
		/// Guid.Parse throw a FormatException.
		/// </summary>
		private static Guid[] ParseWebsiteIds(DataRow dataRow)
		{
			return dataRow.ParseColumnValue("Websites", string.Empty).Split(websiteIdSeparator, StringSplitOptions.RemoveEmptyEntries).Select(o => Guid.Parse(o)).ToArray();
		}
		/// <summary>
		/// Empty names are dropped as well, which changes the count that is checked against the
		/// ids.
		/// </summary>
		private static string[] ParseWebsiteNames(DataRow dataRow)
		{
			return dataRow.ParseColumnValue("WebsiteNames", string.Empty).Split(websiteNameSeparator, StringSplitOptions.RemoveEmptyEntries);
		}
		/// <summary>
		/// Maps ProductContent, in any case, to the ContentManager property name; other names pass
		/// through unchanged.
		/// </summary>
		private static string GetPropertyName(DataRow productPropertyDataRow)
		{
			var propertyName = productPropertyDataRow.ParseColumnValue("Name", string.Empty);

			return propertyName.EqualsInsensitive("ProductContent")
				? "ContentManager"
				: propertyName;
		}

		/// <summary>
		/// Applies every Category row whose path equals this category's path, so when rows repeat
		/// the last one wins. A missing CategoryTreeId clears PimCategoryId.
		/// </summary>
		private static void ProcessCategoryDataTable(Category category, DataTable categoryDataTable)
		{
			if (categoryDataTable == null)
			{
				return;
			}

			foreach (var dataRow in DataRowsForCategory(categoryDataTable, category))
			{
				category.PimCategoryId = dataRow.ParseColumnValue<Guid?>("CategoryTreeId", null);
				category.SortOrder = dataRow.ParseColumnValue("DisplaySequence", 0);
				category.UrlSegment = dataRow.ParseColumnValue("UrlSegment", string.Empty);

				category.SmallImagePath = dataRow.ParseColumnValue("ImageUrlSmall", category.SmallImagePath);
				category.LargeImagePath = dataRow.ParseColumnValue("ImageUrlLarge", category.LargeImagePath);
				category.ImageAltText = dataRow.ParseColumnValue("ImageAltText", category.ImageAltText);
				category.ActivateOn = dataRow.ParseColumnValue("ActivateOn", category.ActivateOn);
				category.DeactivateOn = dataRow.ParseColumnValue<DateTimeOffset?>("DeactivateOn", null);
			}
		}

		/// <summary>
		/// Reads the column named after the property, and blank values add nothing. 'Name' is
		/// stored as shortDescription and 'AltText' as imageAltText, so a Name column of 'Bolts'
		/// becomes a shortDescription translation.
		/// </summary>
		private static void MapTranslationProperty(List<TranslationProperty> translations, Guid parentId, string parentTable, Guid languageId, DataRow categoryTranslationDataRow, string name)
		{
			var value = categoryTranslationDataRow.ParseColumnValue(name, (string)null);
			if (value.IsBlank())
			{
				return;
			}

			var translation = new TranslationProperty
			{
				Name = name switch
				{
					"Name" => "shortDescription",
					"AltText" => "imageAltText",
					_ => name
				},
				LanguageId = languageId,
				ParentId = parentId,
				ParentTable = parentTable,
				TranslatedValue = value,
				CreatedBy = "Pim Publish",
				ModifiedBy = "Pim Publish",
			};

			translations.Add(translation);
		}

		/// <summary>
		/// Staging tables for the content pass. Their primary keys mean a repeated product and
		/// language, or product, language and specification, in the staged rows fails the bulk
		/// copy.
		/// </summary>
		private static void CreateSpecificationTempTables(SqlCommand command)
		{
			command.CommandText = @"
CREATE TABLE #ProductContentTranslation
(
    ProductNumber NVARCHAR(50) NOT NULL,
    [Language] NVARCHAR(50) NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    CONSTRAINT PK_ProductContentTranslation PRIMARY KEY (ProductNumber, [Language])
)

CREATE TABLE #ProductSpecificationContentTranslation
(
    ProductNumber NVARCHAR(50) NOT NULL,
    [Language] NVARCHAR(50) NOT NULL,
    SpecificationName NVARCHAR(100) NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    CONSTRAINT PK_ProductSpecificationContentTranslation PRIMARY KEY (ProductNumber, [Language], SpecificationName)
)

CREATE TABLE #Content
(
    ContentManagerId UNIQUEIDENTIFIER NOT NULL,
    Html NVARCHAR(MAX) NOT NULL,
    Revision INT NOT NULL,
    LanguageId UNIQUEIDENTIFIER NOT NULL,
    CONSTRAINT PK_Content PRIMARY KEY (ContentManagerId, LanguageId, Revision)
)
";
		}

		/// <summary>
		/// Staging tables for the property merge, plus #TranslationProperty, which gathers the
		/// resolved rows from all three sources before the MERGE.
		/// </summary>
		private static void CreateTranslationTempTables(SqlCommand command)
		{
			command.CommandText = @"
CREATE TABLE #ProductPropertyTranslation
(
    ProductNumber NVARCHAR(50) NOT NULL,
    [Language] NVARCHAR(50) NOT NULL,
    [Name] NVARCHAR(100) NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    CONSTRAINT PK_ProductPropertyTranslation PRIMARY KEY (ProductNumber, [Language], [Name])
)

CREATE TABLE #ProductImagePropertyTranslation
(
    ProductNumber NVARCHAR(50) NOT NULL,
    [Language] NVARCHAR(50) NOT NULL,
    ImageName NVARCHAR(255) NOT NULL,
    [Name] NVARCHAR(100) NOT NULL,
    [Value] NVARCHAR(2048) NULL,
    CONSTRAINT PK_ProductImagePropertyTranslation PRIMARY KEY (ProductNumber, [Language], ImageName, [Name])
)

CREATE TABLE #ProductSpecificationPropertyTranslation
(
    ProductNumber NVARCHAR(50) NOT NULL,
    [Language] NVARCHAR(50) NOT NULL,
    SpecificationName NVARCHAR(100) NOT NULL,
    [Name] NVARCHAR(100) NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    CONSTRAINT PK_ProductSpecificationPropertyTranslation PRIMARY KEY (ProductNumber, [Language], SpecificationName, [Name])
)

CREATE TABLE #TranslationProperty
(
    ParentTable NVARCHAR(100) NOT NULL,
    ParentId UNIQUEIDENTIFIER NOT NULL,
    [Name] NVARCHAR(50) NOT NULL,
    TranslatedValue NVARCHAR(2048) NULL,
    LanguageId UNIQUEIDENTIFIER NOT NULL
)
";
		}

		/// <summary>
		/// Resolves staged rows to entity ids by ERPNumber and language code, dropping rows that
		/// match nothing. It then merges into TranslationProperty, limited to product, productImage
		/// and specification parents: changed values update, NULL values delete and new non-NULL
		/// values insert. Existing rows absent from the source are left as they are.
		/// </summary>
		private static void CreateTranslationProperty(SqlCommand command)
		{
			command.CommandText = @"
CREATE INDEX IX_ProductPropertyTranslation_ByPropertyName ON #ProductPropertyTranslation ([Name]) INCLUDE (ProductNumber, [Language])
CREATE INDEX IX_TranslationProperty_NaturalKey ON #TranslationProperty (LanguageId, ParentTable, ParentId, [Name]) INCLUDE (TranslatedValue)

-- mapping from pim property names to commerce property names
UPDATE #ProductPropertyTranslation
SET [Name] = 'shortDescription'
WHERE [Name] = 'ProductTitle'

INSERT #TranslationProperty
    (ParentTable, ParentId, [Name], TranslatedValue, LanguageId)
SELECT
    ParentTable = 'product',
    ParentId = product.Id,
    translation.[Name],
    translation.[Value],
    LanguageId = lang.Id
FROM #ProductPropertyTranslation translation
JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
WHERE translation.[Name] <> 'ProductContent'
UNION ALL
SELECT
    ParentTable = 'productImage',
    ParentId = [image].Id,
    translation.[Name],
    translation.[Value],
    LanguageId = lang.Id
FROM #ProductImagePropertyTranslation translation
JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
JOIN dbo.ProductImage [image]
    ON product.Id = [image].ProductId
    AND translation.ImageName = [image].[Name]
JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
UNION ALL
SELECT
    ParentTable = 'specification',
    ParentId = spec.Id,
    translation.[Name],
    translation.[Value],
    LanguageId = lang.Id
FROM #ProductSpecificationPropertyTranslation translation
JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
JOIN dbo.Specification spec
    ON product.Id = spec.ProductId
    AND translation.SpecificationName = spec.[Name]
    AND spec.CategoryId IS NULL

DROP TABLE #ProductPropertyTranslation
DROP TABLE #ProductImagePropertyTranslation
DROP TABLE #ProductSpecificationPropertyTranslation

;WITH FilteredTranslationProperty AS (
    SELECT
        ParentTable,
        ParentId,
        [Name],
        TranslatedValue,
        LanguageId,
        CreatedBy,
        ModifiedOn,
        ModifiedBy
    FROM dbo.TranslationProperty
    WHERE ParentTable IN ('product', 'productImage', 'specification')
)
MERGE FilteredTranslationProperty AS [target]
USING (
    SELECT
        ParentTable,
        ParentId,
        [Name],
        TranslatedValue,
        LanguageId
    FROM #TranslationProperty) AS source
        (ParentTable,
        ParentId,
        [Name],
        [Value],
        LanguageId)
    ON [target].ParentTable = source.ParentTable
    AND [target].ParentId = source.ParentId
    AND [target].[Name] = source.[Name]
    AND [target].LanguageId = source.LanguageId
WHEN MATCHED AND source.[Value] IS NOT NULL AND [target].TranslatedValue <> source.[Value] THEN
    UPDATE
    SET [target].TranslatedValue = source.[Value],
        [target].ModifiedOn = @now,
        [target].ModifiedBy = 'Pim Publish'
WHEN MATCHED AND source.[Value] IS NULL THEN
    DELETE
WHEN NOT MATCHED AND source.[Value] IS NOT NULL THEN
    INSERT
        (ParentTable, ParentId, [Name], TranslatedValue, LanguageId, CreatedBy, ModifiedOn, ModifiedBy)
    VALUES
        (source.ParentTable, source.ParentId, source.[Name], source.[Value], source.LanguageId, 'Pim Publish', @now, 'Pim Publish');

DROP TABLE #TranslationProperty
";
		}

		/// <summary>
		/// Inserts revision 1 content for content manager and language pairs that have no Content
		/// row yet, then inserts the changed revisions staged in #Content. All rows use the default
		/// persona on Desktop, and the temp tables are dropped afterwards.
		/// </summary>
		private static void CreateTranslatedContentTables(SqlCommand command)
		{
			command.CommandText = @"
;WITH combined AS (
    SELECT
        product.ContentManagerId,
        translation.[Value],
        LanguageId = lang.Id
    FROM #ProductContentTranslation translation
    JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
    JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
    UNION ALL
    SELECT
        spec.ContentManagerId,
        translation.[Value],
        LanguageId = lang.Id
    FROM #ProductSpecificationContentTranslation translation
    JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
    JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
    JOIN dbo.Specification spec
        ON product.Id = spec.ProductId
        AND translation.SpecificationName = spec.[Name]
        AND spec.CategoryId IS NULL
),
newContent AS (
    SELECT
        combined.ContentManagerId,
        combined.[Value],
        combined.LanguageId
    FROM combined
    WHERE NOT EXISTS (
        SELECT 1
        FROM dbo.Content content
        WHERE content.ContentManagerId = combined.ContentManagerId
            AND content.LanguageId = combined.LanguageId
    )
)
INSERT dbo.Content
    (ContentManagerId,
    [Name],
    Html,
    SubmittedForApprovalOn,
    ApprovedOn,
    PublishToProductionOn,
    CreatedByAdminUserProfileId,
    ApprovedByAdminUserProfileId,
    Revision,
    DeviceType,
    PersonaId,
    LanguageId,
    CreatedBy,
    ModifiedOn,
    ModifiedBy)
SELECT
    ContentManagerId,
    'New Revision',
    COALESCE([Value],''),
    @now,
    @now,
    @now,
    @currentAdminUserId,
    @currentAdminUserId,
    1,
    'Desktop',
    @defaultPersonaId,
    LanguageId,
    'Pim Publish',
    @now,
    'Pim Publish'
FROM newContent

DROP TABLE #ProductContentTranslation
DROP TABLE #ProductSpecificationContentTranslation

INSERT dbo.Content
    (ContentManagerId,
    [Name],
    Html,
    SubmittedForApprovalOn,
    ApprovedOn,
    PublishToProductionOn,
    CreatedByAdminUserProfileId,
    ApprovedByAdminUserProfileId,
    Revision,
    DeviceType,
    PersonaId,
    LanguageId,
    CreatedBy,
    ModifiedOn,
    ModifiedBy)
SELECT
    ContentManagerId,
    'New Revision',
    COALESCE(Html,''),
    @now,
    @now,
    @now,
    @currentAdminUserId,
    @currentAdminUserId,
    Revision,
    'Desktop',
    @defaultPersonaId,
    LanguageId,
    'Pim Publish',
    @now,
    'Pim Publish'
FROM #Content

DROP TABLE #Content

";
		}

		/// <summary>
		/// Returns the stored Desktop content of the default persona for each staged product or
		/// product-level specification translation, one row per stored revision, with the incoming
		/// value as NewHtml. Pairs with no stored content do not appear here; the revision 1 insert
		/// handles them.
		/// </summary>
		private static void ReadTranslationHtmlContent(SqlCommand command)
		{
			command.CommandText = @"
SELECT
    product.ContentManagerId,
    content.Html,
    NewHtml = translation.[Value],
    content.Revision,
    LanguageId = lang.Id
FROM #ProductContentTranslation translation
JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
JOIN dbo.Content content
    ON product.ContentManagerId = content.ContentManagerId
    AND content.DeviceType = 'Desktop'
    AND content.PersonaId = @defaultPersonaId
    AND lang.Id = content.LanguageId
UNION ALL
SELECT
    spec.ContentManagerId,
    content.Html,
    NewHtml = translation.[Value],
    content.Revision,
    LanguageId = lang.Id
FROM #ProductSpecificationContentTranslation translation
JOIN dbo.Product product ON translation.ProductNumber = product.ERPNumber
JOIN dbo.[Language] lang ON translation.[Language] = lang.LanguageCode
JOIN dbo.Specification spec
    ON product.Id = spec.ProductId
    AND translation.SpecificationName = spec.[Name]
    AND spec.CategoryId IS NULL
JOIN dbo.Content content
    ON spec.ContentManagerId = content.ContentManagerId
    AND content.DeviceType = 'Desktop'
    AND content.PersonaId = @defaultPersonaId
    AND lang.Id = content.LanguageId
";
		}
	}
}
