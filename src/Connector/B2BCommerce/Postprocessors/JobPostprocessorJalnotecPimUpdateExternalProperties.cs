/*
 * Sends PIM the current values of SyncToPim product fields for products modified within a lookback
 * window, working in batches. ExecuteAsync reads the batch size and the LookbackDays parameter and
 * splits the definitions into Product columns and custom property names. It then pages through
 * matching products ordered by ERP number. For each page, FetchProductData builds a map from ERP
 * number to field-name-to-value pairs, reading columns by reflection and custom properties from
 * their own table. SendProductDataToPim then posts any non-empty map in one
 * UpdateExternalProperties call. Cancellation is checked only between batches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Jalnotec.Common.Providers;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.Attributes;
using Jalnotec.Integration.Enums;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;

using Microsoft.EntityFrameworkCore;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
	using Jalnotec.Core.Interfaces.Dependency;

	/// <summary>
	/// Registered as the "JalnotecPimUpdateExternalProperties" job postprocessor; sends recently
	/// changed product field values in batches.
	/// </summary>
	[DependencyName("JalnotecPimUpdateExternalProperties")]
	[IntegrationConnector(IntegrationConnectorType = IntegrationConnectorType.JalnotecPim)]
	internal class JobPostprocessorJalnotecPimUpdateExternalProperties : JobPostprocessorJalnotecPimBase
	{
		/// <summary>
		/// Supplies the Product entity definition that decides which fields are sent.
		/// </summary>
		private readonly IEntityDefinitionProvider entityDefinitionProvider;

		public JobPostprocessorJalnotecPimUpdateExternalProperties(
			IUnitOfWorkFactory unitOfWorkFactory, IJalnotecPimApiService jalnotecPimApiService, IntegrationConnectorSettings integrationConnectorSettings,
			IEntityDefinitionProvider entityDefinitionProvider, DatabaseInitRunner databaseInitRunner)
			: base(unitOfWorkFactory, jalnotecPimApiService, integrationConnectorSettings, databaseInitRunner)
		{
			this.entityDefinitionProvider = entityDefinitionProvider;
		}

		protected override async Task ExecuteAsync(CancellationToken cancellationToken)
		{
			// Awaiting an already completed task does not yield, so the rest of the method runs
			// synchronously.
			await Task.CompletedTask;
			// Set before any API call is made in this run.
			this.JalnotecPimApiService.SetJobLogger(this.JobLogger);

			// A RefreshBatchSize of zero or less falls back to 500 products per batch.
			var batchSize = this.IntegrationJob.JobDefinition.RefreshBatchSize > 0
				? this.IntegrationJob.JobDefinition.RefreshBatchSize
				: 500;

			// The LookbackDays parameter is matched by name ignoring case. A missing parameter, an
			// unparseable value, or a value of zero or less all become 7, with a warning.
			if (!int.TryParse(this.IntegrationJob.IntegrationJobParameters.FirstOrDefault(o => o.JobDefinitionParameter.Name.EqualsInsensitive("LookbackDays"))?.Value, out int lookbackDays)
				|| lookbackDays <= 0)
			{
				lookbackDays = 7;
				this.JobLogger.Warning($"Could not parse 'LookbackDays' parameter value. Defaulting to {lookbackDays} days.");
			}

			var startDatetime = DateTimeProvider.Current.Now.AddDays(-lookbackDays);

			// The ##,# format with the invariant culture prints 1500 as 1,500.
			this.JobLogger.Debug($"Batch size: {batchSize.ToString("##,#", CultureInfo.InvariantCulture)}, Lookback days: {lookbackDays} ({startDatetime})");

			var productPropertyDefinitions = this.entityDefinitionProvider.GetByNameForRoles("Product", new List<string>() { "ISC_Admin" }).Properties;
			// Materialized once; the two filters below are lazy and re-run over this list each
			// time a batch enumerates them.
			var productPropertyDefinitionsList = productPropertyDefinitions.Where(o => o.SyncToPim).ToList();

			// Non-custom definitions are read as Product columns; custom ones are matched by name
			// in the CustomProperty table.
			var propertyDefinitionsToSync = productPropertyDefinitionsList
				.Where(o => !o.IsCustomProperty);

			var customPropertyDefinitionsToSync = productPropertyDefinitionsList
				.Where(o => o.IsCustomProperty)
				.Select(o => o.Name);

			// Ordering by ErpNumber gives Skip and Take a fixed order for paging.
			var productQuery = this.UnitOfWork.GetRepository<Product>().GetTableAsNoTracking()
				.OrderBy(o => o.ErpNumber)
				.Where(o => o.ModifiedOn >= startDatetime);
			int totalProducts = productQuery.Count();
			// Example: 1,234 products with a batch size of 500 give 3 batches of 500, 500 and 234;
			// zero products skip the loop entirely.
			decimal totalBatches = Math.Ceiling((decimal)totalProducts / batchSize);
			this.JobLogger.Debug($"Total products to process: {totalProducts}");
			var batchStart = 0;
			var currentBatchNumber = 1;
			while (batchStart < totalProducts)
			{
				// Checked before each batch, so a batch already started is finished and later
				// batches are not sent.
				if (cancellationToken.IsCancellationRequested)
				{
					this.JobLogger.Info("Cancellation requested. Cancelling job.");
					break;
				}

				this.JobLogger.Debug($"Processing batch {currentBatchNumber} of {totalBatches}.");
				// Left as a query; FetchProductData composes it into its own filter instead of
				// loading the ERP numbers first.
				var productErpNumberQuery = productQuery.Skip(batchStart).Take(batchSize).Select(o => o.ErpNumber);

				var productData = this.FetchProductData(productErpNumberQuery, propertyDefinitionsToSync, customPropertyDefinitionsToSync, startDatetime);
				// A batch that yields no data sends nothing.
				if (productData.Count != 0)
				{
					this.SendProductDataToPim(productData);
				}

				batchStart += batchSize;
				currentBatchNumber++;
			}
		}

		/// <summary>
		/// Returns one batch as ERP number mapped to field name and value. Base columns are read
		/// first and custom properties second, so a base column wins over a custom property with
		/// the same name.
		/// </summary>
		private Dictionary<string, IDictionary<string, object>> FetchProductData(IQueryable<string> erpNumbers, IEnumerable<PropertyDefinitionDto> basePropertiesToSync, IEnumerable<string> namesOfCustomPropertiesToSync, DateTimeOffset startDatetime)
		{
			var productData = new Dictionary<string, IDictionary<string, object>>();

			var baseProductQuery = this.UnitOfWork.GetRepository<Product>().GetTableAsNoTracking()
				.Include(o => o.Brand)
				.Where(o => erpNumbers.Contains(o.ErpNumber) && o.ModifiedOn >= startDatetime);
			foreach (var product in baseProductQuery)
			{
				// Products sharing an ERP number share one entry, and the first value read for a
				// field is kept.
				if (!productData.ContainsKey(product.ErpNumber))
				{
					productData.Add(product.ErpNumber, new Dictionary<string, object>());
				}

				var productProperties = productData[product.ErpNumber];

				foreach (var propertyDefinition in basePropertiesToSync)
				{
					// Need to handle this since a row exists for it in Product table, but we want to take the BrandId->Brand.Name
					if (propertyDefinition.Name.EqualsIgnoreCase(nameof(Product.Brand)))
					{
						if (!productProperties.ContainsKey(propertyDefinition.Name))
						{
							productProperties.Add(propertyDefinition.Name, product.Brand?.Name); // Only sending the Brand Name value
						}

						continue;
					}

					// Case-insensitive reflection lookup. Fields with no matching public property,
					// or whose type is neither a value type nor string (such as navigation
					// properties), are skipped.
					var propertyInfo = typeof(Product).GetProperty(propertyDefinition.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
					if ((propertyInfo?.PropertyType.IsValueType != true) && (propertyInfo?.PropertyType != typeof(string)))
					{
						continue;
					}

					if (!productProperties.ContainsKey(propertyDefinition.Name))
					{
						// Value types are boxed, and a nullable column with no value is stored as
						// null.
						productProperties.Add(propertyDefinition.Name, propertyInfo?.GetValue(product));
					}
				}
			}

			// Enumerates the base query a second time to map each product Id to its ERP number for
			// the custom property rows.
			var products = baseProductQuery.ToDictionary(x => x.Id, x => x.ErpNumber);
			var selectedProductIds = products.Select(x => x.Key).ToArray();

			// When the batch has no products, the custom property query is skipped.
			if (selectedProductIds.Length > 0)
			{
				// Reads only custom properties that were themselves modified since the start time,
				// regardless of which base fields changed.
				var customPropertyQuery = this.UnitOfWork.GetRepository<CustomProperty>().GetTableAsNoTracking()
					.Where(x => x.ParentTable == nameof(Product) && selectedProductIds.Contains(x.ParentId) && namesOfCustomPropertiesToSync.Contains(x.Name)
								&& x.ModifiedOn >= startDatetime);

				var customPropertyBatchSize = 1000;
				// Example: 2,500 matching rows give 3 pages, read at offsets 0, 1,000 and 2,000.
				var customPropertyTotalBatches = Math.Ceiling((decimal)customPropertyQuery.LongCount() / customPropertyBatchSize);
				for (var i = 0; i < customPropertyTotalBatches; i++)
				{
					// Paging is ordered by CreatedOn, then by Id, so rows with equal CreatedOn
					// keep one order across pages.
					var customPropertyQueryBatch = customPropertyQuery.OrderBy(x => x.CreatedOn).ThenBy(x => x.Id).Skip(i * customPropertyBatchSize).Take(customPropertyBatchSize);
					// Selects only the three needed columns; grouping then happens in memory after
					// AsEnumerable.
					var result = customPropertyQueryBatch.Select(x => new { x.ParentId, x.Name, x.Value }).AsEnumerable();

					foreach (var group in result.GroupBy(o => o.ParentId))
					{
						// The lookup always succeeds, because the query was limited to ids taken
						// from this dictionary.
						var currentProductErpNumber = products[group.Key];

						if (!productData.ContainsKey(currentProductErpNumber))
						{
							productData.Add(currentProductErpNumber, new Dictionary<string, object>());
						}

						var productProperties = productData[currentProductErpNumber];

						foreach (var customPropertyResult in group)
						{
							// Inner keys compare case-sensitively, so only an exact name match is
							// skipped. A second custom property with the same exact name on one
							// product is also skipped, with the same warning.
							if (productProperties.ContainsKey(customPropertyResult.Name))
							{
								this.JobLogger.Warning($"Product {group.Key} already has base property named {customPropertyResult.Name}. Skipping custom property with same name.");
							}
							else
							{
								productProperties.Add(customPropertyResult.Name, customPropertyResult.Value);
							}
						}
					}
				}
			}

			return productData;
		}

		/// <summary>
		/// Posts one batch as a single UpdateExternalProperties request over the integration
		/// connection.
		/// </summary>
		private void SendProductDataToPim(IDictionary<string, IDictionary<string, object>> productData)
		{
			this.JalnotecPimApiService.UpdateExternalProperties(this.JalnotecPimIntegrationConnection, new UpdateExternalPropertiesRequest
			{
				Products = productData
			});
		}
	}
}
