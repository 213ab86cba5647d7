/*
 * Builds the RefreshJobParameters for a refresh job. It draws on the job's own parameters, looked
 * up by their definition names, and on the job definition, the general integration settings and
 * the Environment app setting. Each value has a fallback, so a missing or unusable parameter gives
 * a default rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Jalnotec.Common.Providers;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.SystemSettings;
using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;


namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
	/// <summary>
	/// Provides the job parameter values used in the refresh job.
	/// </summary>
	internal class RefreshParameterProvider : IRefreshParameterProvider, IDependency
	{
		private readonly IntegrationGeneralSettings integrationGeneralSettings;
		/// <summary>
		/// Can be set to a fixed clock; when it is left null, the lookback date is computed from
		/// DateTimeProvider.Current.
		/// </summary>
		internal DateTimeProvider DateTimeProvider { get; set; }

		public RefreshParameterProvider(IntegrationGeneralSettings integrationGeneralSettings)
		{
			this.integrationGeneralSettings = integrationGeneralSettings;
		}

		/// <inheritdoc />
		public RefreshJobParameters GetParameters(JobPostprocessorJalnotecPimDataSyncBase integration, CancellationToken cancellationToken)
		{
			IntegrationJob integrationJob = integration.IntegrationJob;
			// Parameters are keyed by definition name with duplicates skipped, so each name maps
			// to one entry for the helper lookups below.
			Dictionary<string, IntegrationJobParameter> parameters = integrationJob.IntegrationJobParameters.ToDictionarySkippingDuplicates(
				o => o.JobDefinitionParameter.Name,
				o => o,
				false);
			return new RefreshJobParameters
			{
				Environment = GetEnvironment(),
				IsDebugMode = integration.IntegrationJob?.JobDefinition?.DebuggingEnabled ?? false,
				CancellationToken = cancellationToken,
				EarliestPublishedDate = GetEarliestPublishedDate(parameters),
				DisableDataDeletes = GetBooleanParameterIsTrue(parameters, "DisableDataDeletes"),
				PageSize = GetPageSize(integrationJob),
				Status = GetStatus(parameters, RefreshJobParameters.ApprovedStatus),
				EnableFeaturePreview = GetBooleanParameterIsTrue(parameters, "FeaturePreview"),
				ForceRefresh = GetBooleanParameterIsTrue(parameters, "ForceRefresh"),
				IntegrationJob = integration
			};
		}

		internal string GetEarliestPublishedDate(Dictionary<string, IntegrationJobParameter> parameters)
		{
			if (parameters.TryGetValue(@"LookbackDays", out IntegrationJobParameter parameter))
			{
				return GetEarliestPublishedDate(parameter.Value);
			}

			// This is the literal text "null", not a null reference.
			return "null";
		}

		/// <summary>
		/// Lookback value "7" gives the date seven days before now, formatted as yyyy-MM-dd in the
		/// invariant culture. A negative number moves the date forward, and non-integer text gives
		/// "null".
		/// </summary>
		internal string GetEarliestPublishedDate(string lookbackDayString)
		{
			if (!int.TryParse(lookbackDayString, out int lookbackDays))
			{
				return "null";
			}

			DateTimeOffset now = (DateTimeProvider ?? DateTimeProvider.Current).Now;
			now = now.AddDays(-lookbackDays);
			return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		private static string GetEnvironment()
		{
			string environment = AppSettingProvider.Current["Environment"];
			// An unset or empty Environment setting becomes "Other".
			return string.IsNullOrEmpty(environment) ? "Other" : environment;
		}

		private int GetPageSize(IntegrationJob integrationJob)
		{
			// Precedence runs job definition first, then general settings, then 50. For example,
			// RefreshBatchSize 0 with ProcessingBatchSize 200 gives 200, and both at 0 gives 50.
			if (integrationJob.JobDefinition?.RefreshBatchSize > 0)
			{
				return integrationJob.JobDefinition.RefreshBatchSize;
			}

			return integrationGeneralSettings.ProcessingBatchSize > 0
				? integrationGeneralSettings.ProcessingBatchSize
				: 50;
		}

		internal static string GetStatus(Dictionary<string, IntegrationJobParameter> parameters, string defaultStatus)
		{
			// A Status that is missing, empty or only whitespace falls back to defaultStatus.
			return parameters.TryGetValue("Status", out IntegrationJobParameter statusParameter) && !string.IsNullOrWhiteSpace(statusParameter.Value)
				? statusParameter.Value
				: defaultStatus;
		}

		internal static bool GetBooleanParameterIsTrue(Dictionary<string, IntegrationJobParameter> parameters, string parameterName)
		{
			// A missing parameter gives false; otherwise the value must match "true" under
			// EqualsInsensitive.
			return parameters.TryGetValue(parameterName, out IntegrationJobParameter parameter)
				&& parameter.Value.EqualsInsensitive("true");
		}
	}
}
