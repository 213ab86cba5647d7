/*
 * Pushes reference data from the commerce database to the PIM through four POST calls in a fixed
 * order: active product relationship values, languages used by active websites, active websites,
 * and product field definitions. Each step builds a request object, either from a no-tracking
 * query or from the Product entity definition, and posts it through the API service and
 * integration connection inherited from the base class. The steps run synchronously inside
 * ExecuteAsync, each logging a start and a finish debug line. ExecuteAsync returns an already
 * completed task once all four steps have posted.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Jalnotec.Common.Providers;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.ApplicationDictionary.Internal;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.Attributes;
using Jalnotec.Integration.Enums;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Features.PushDataToPim;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
	using System.Collections.Generic;

	using Jalnotec.Core.Interfaces.Dependency;

	[DependencyName("JalnotecPimSync")]
	[IntegrationConnector(IntegrationConnectorType = IntegrationConnectorType.JalnotecPim)]
	internal class JobPostprocessorJalnotecPimSync : JobPostprocessorJalnotecPimBase
	{
		/// <summary>
		/// Relative API paths, one per sync step, each passed to DoPostRequest together with the
		/// integration connection.
		/// </summary>
		private const string SyncProductRelationshipsApiPath = "odata/productrelationships/syncisc/";
		private const string SyncLanguagesApiPath = "odata/languages/syncisc/";
		private const string SyncWebsitesApiPath = "odata/websites/syncisc/";
		private const string SyncIscProductDictionariesApiPath = "odata/iscproductdictionaries/syncisc/";

		/// <summary>
		/// Supplies the Product entity definition whose properties become product dictionary
		/// entries.
		/// </summary>
		private readonly IEntityDefinitionProvider entityDefinitionProvider;
		/// <summary>
		/// Reads the length, value and decimal limits from a property's data type validator.
		/// </summary>
		private readonly IDataTypeValidatorValidationValueReader validationValueReader;

		public JobPostprocessorJalnotecPimSync(
			IUnitOfWorkFactory unitOfWorkFactory, IJalnotecPimApiService jalnotecPimApiService,
			IEntityDefinitionProvider entityDefinitionProvider,
			IDataTypeValidatorValidationValueReader validationValueReader,
			IntegrationConnectorSettings integrationConnectorSettings, DatabaseInitRunner databaseInitRunner)
			: base(unitOfWorkFactory, jalnotecPimApiService, integrationConnectorSettings, databaseInitRunner)
		{
			this.entityDefinitionProvider = entityDefinitionProvider;
			this.validationValueReader = validationValueReader;
		}

		#region Overrides of JobPostprocessorJalnotecPimBase

		/// <summary>
		/// Runs the four syncs one after another; nothing here catches exceptions, so a failure in
		/// one step stops the steps after it.
		/// </summary>
		protected override Task ExecuteAsync(CancellationToken cancellationToken)
		{
			this.SyncProductRelationships();
			this.SyncLanguages();
			this.SyncWebsites();
			this.SyncProductDictionaries();

			return Task.CompletedTask;
		}

		#endregion

		#region Methods

		internal void SyncProductRelationships()
		{
			this.JobLogger.Debug("SyncProductRelationships Started.");

			// Captured once, so the list check and the value check compare against the same
			// instant.
			var now = DateTimeProvider.Current.Now;
			// Keeps values of the list named ProductRelationship where neither the list nor the
			// value is deactivated. A null DeactivateOn, or one later than now, counts as active,
			// so a DeactivateOn equal to now already excludes the row.
			var productRelationshipsQuery = this.UnitOfWork.GetRepository<SystemListValue>().GetTableAsNoTracking().Where(o =>
				o.SystemList.Name == "ProductRelationship" &&
				(o.SystemList.DeactivateOn == null || o.SystemList.DeactivateOn > now) &&
				(o.DeactivateOn == null || o.DeactivateOn > now));

			var syncProductRelationshipsRequest = new SyncProductRelationshipsRequest();
			// Enumerating the query runs it against the database; only each value's name is sent.
			foreach (var productRelationship in productRelationshipsQuery)
			{
				syncProductRelationshipsRequest.ProductRelationships.Add(
					new SyncProductRelationshipsRequest.ProductRelationship
					{
						Name = productRelationship.Name
					});
			}

			// Posted even when no values matched.
			this.JalnotecPimApiService.DoPostRequest(this.JalnotecPimIntegrationConnection, SyncProductRelationshipsApiPath, syncProductRelationshipsRequest);

			this.JobLogger.Debug("SyncProductRelationships Finished.");
		}

		internal void SyncLanguages()
		{
			this.JobLogger.Debug("SyncLanguages Started.");

			// Selects languages linked to at least one active website; because the query runs over
			// Language, a language shared by several websites is listed once.
			var languagesQuery = this.UnitOfWork.GetRepository<Language>().GetTableAsNoTracking()
				.Where(o => o.WebsiteLanguages.Any(p => p.Website.IsActive));

			var syncLanguagesRequest = new SyncLanguagesRequest();
			foreach (var language in languagesQuery)
			{
				syncLanguagesRequest.Languages.Add(
					new SyncLanguagesRequest.Language
					{
						LanguageCode = language.LanguageCode,
						IsDefault = language.IsDefault
					});
			}

			this.JalnotecPimApiService.DoPostRequest(this.JalnotecPimIntegrationConnection, SyncLanguagesApiPath, syncLanguagesRequest);

			this.JobLogger.Debug("SyncLanguages Finished.");
		}

		internal void SyncWebsites()
		{
			this.JobLogger.Debug("SyncWebsites Started.");

			var websitesQuery = this.UnitOfWork.GetRepository<Website>().GetTableAsNoTracking()
				.Where(o => o.IsActive);

			var syncWebsitesRequest = new SyncWebsitesRequest();
			foreach (var website in websitesQuery)
			{
				// The local website Id is sent as IscWebsiteId.
				syncWebsitesRequest.Websites.Add(
					new SyncWebsitesRequest.Website
					{
						IscWebsiteId = website.Id,
						Name = website.Name
					});
			}

			this.JalnotecPimApiService.DoPostRequest(this.JalnotecPimIntegrationConnection, SyncWebsitesApiPath, syncWebsitesRequest);

			this.JobLogger.Debug("SyncWebsites Finished.");
		}

		private void SyncProductDictionaries()
		{
			this.JobLogger.Debug("SyncProductDictionaries Started.");

			// Loads the Product property definitions visible to the ISC_Admin role and keeps only
			// those the helper marks for syncing.
			var productPropertyDefinitions = this.entityDefinitionProvider.GetByNameForRoles("Product", new List<string>() { "ISC_Admin" }).Properties;
			var syncProductPropertiesRequest = new SyncProductPropertiesRequest();

			foreach (var propertyDefinition in productPropertyDefinitions.Where(o =>
						 JalnotecPimSyncHelper.ShouldSyncPropertyDefinition(o)))
			{
				syncProductPropertiesRequest.IscProductDictionaries.Add(this.GetProductPropertyDefinition(propertyDefinition));
			}

			// Two synthetic entries follow the real fields. _Attribute is a string of up to 255
			// characters, flagged IsAttribute, with four allowed control types. _Specification is
			// flagged IsSpecification, allows HTML, text area and text field controls, and sets no
			// MaximumLength here.
			syncProductPropertiesRequest.IscProductDictionaries.Add(
				new ProductPropertyDefinition
				{
					FieldName = "_Attribute",
					DataType = "String",
					ControlTypes = "TextField,RadioButton,MultiSelect,Dropdown",
					MaximumLength = 255,
					IsAttribute = true
				});

			syncProductPropertiesRequest.IscProductDictionaries.Add(
				new ProductPropertyDefinition
				{
					FieldName = "_Specification",
					DataType = "String",
					ControlTypes = "HTML,TextArea,TextField",
					IsSpecification = true
				});

			// All entries go out in a single post.
			this.JalnotecPimApiService.DoPostRequest(this.JalnotecPimIntegrationConnection, SyncIscProductDictionariesApiPath, syncProductPropertiesRequest);

			this.JobLogger.Debug("SyncProductDictionaries Finished.");
		}

		/// <summary>
		/// Maps a definition to the PIM shape: name, data type and control types come from the
		/// helper, and the limits come from the validator. Each limit is kept only when the reader
		/// returns a boxed value of exactly that type; null or any other type becomes 0. For
		/// example, a MaximumLength of 50 passes as 50, while a missing one becomes 0, and so does
		/// a MinimumValue boxed as int rather than decimal.
		/// </summary>
		private ProductPropertyDefinition GetProductPropertyDefinition(PropertyDefinitionDto propertyDefinition)
		{
			return new ProductPropertyDefinition
			{
				FieldName = JalnotecPimSyncHelper.GetPropertyDefinitionFieldName(propertyDefinition),
				DataType = JalnotecPimSyncHelper.GetPropertyDefinitionDataType(propertyDefinition),
				ControlTypes = JalnotecPimSyncHelper.GetPropertyDefinitionControlType(propertyDefinition),
				MinimumLength = this.validationValueReader.GetValidationValue(propertyDefinition.DataTypeValidator, DataTypeValidationValueType.MinimumLength) as int? ?? 0,
				MaximumLength = this.validationValueReader.GetValidationValue(propertyDefinition.DataTypeValidator, DataTypeValidationValueType.MaximumLength) as int? ?? 0,
				MinimumValue = this.validationValueReader.GetValidationValue(propertyDefinition.DataTypeValidator, DataTypeValidationValueType.MinimumValue) as decimal? ?? 0,
				MaximumValue = this.validationValueReader.GetValidationValue(propertyDefinition.DataTypeValidator, DataTypeValidationValueType.MaximumValue) as decimal? ?? 0,
				MaximumDecimals = this.validationValueReader.GetValidationValue(propertyDefinition.DataTypeValidator, DataTypeValidationValueType.MaximumDecimals) as int? ?? 0
			};
		}

		#endregion
	}
}
