/*
 * Builds the parameter set for a refresh job from the job's own named parameters, the job
 * definition's batch size and application-wide settings. GetParameters is the only public entry
 * point. Each private helper resolves one value and falls back to a default when its source is
 * missing or blank, so every field of the result gets a value. Apart from the injected general
 * settings, nothing is kept between calls.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System;
    using System.Linq;
    using System.Threading;

    using Jalnotec.Common.Providers;
    using Jalnotec.Core.Interfaces.Dependency;
    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.SystemSettings;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;

    public class JalnotecPimRefreshParameterProvider : IJalnotecPimRefreshParameterProvider, IDependency
    {
        private readonly IntegrationGeneralSettings integrationGeneralSettings;

        public JalnotecPimRefreshParameterProvider(IntegrationGeneralSettings integrationGeneralSettings)
        {
            this.integrationGeneralSettings = integrationGeneralSettings;
        }

        public IJalnotecPimRefreshParameterProvider.RefreshJobParameters GetParameters(
            IntegrationJob integrationJob,
            CancellationToken cancellationToken)
        {
            return new()
                       {
                           Environment = GetEnvironment(),
                           CancellationToken = cancellationToken,
                           EarliestPublishedDate = GetEarliestPublishedDate(integrationJob),
                           PageSize = GetPageSize(integrationJob),
                           Status = GetStatus(integrationJob, "APPROVED")
                       };
        }

        /// <summary>
        /// The parameter name is matched case-insensitively. If there is no LookbackDays parameter,
        /// the method returns the literal text "null" rather than a null reference.
        /// </summary>
        private static string GetEarliestPublishedDate(IntegrationJob integrationJob)
        {
            var integrationJobParameter = integrationJob.IntegrationJobParameters.FirstOrDefault(o => o.JobDefinitionParameter.Name.Equals("LookbackDays", StringComparison.OrdinalIgnoreCase));

            if (integrationJobParameter == null)
            {
                return "null";
            }

            // The TryParse result is not checked, so a non-numeric value leaves the count at 0 and
            // the date becomes today. A value of "7" gives the date seven days before now,
            // formatted as yyyy-MM-dd.
            int.TryParse(integrationJobParameter.Value, out var numberOfDaysToLookBack);

            var earliestPublishedDate = DateTimeProvider.Current.Now
                .AddDays(-numberOfDaysToLookBack);
            return earliestPublishedDate.ToString("yyyy-MM-dd");
        }

        private static string GetEnvironment()
        {
            var environment = AppSettingProvider.Current["Environment"];

            // A blank Environment app setting falls back to "Other".
            if (environment.IsBlank())
            {
                environment = "Other";
            }

            return environment;
        }

        /// <summary>
        /// The job definition's RefreshBatchSize wins if it is positive, then the general
        /// ProcessingBatchSize if that is positive, then 50. For example, 0 and 200 gives 200, and
        /// 0 and 0 gives 50.
        /// </summary>
        private int GetPageSize(IntegrationJob integrationJob)
        {
            if (integrationJob.JobDefinition.RefreshBatchSize > 0)
            {
                return integrationJob.JobDefinition.RefreshBatchSize;
            }

            return this.integrationGeneralSettings.ProcessingBatchSize > 0 ? 
                       this.integrationGeneralSettings.ProcessingBatchSize
                       : 50;
        }

        /// <summary>
        /// A missing Status parameter and an empty value both give defaultStatus. A whitespace-only
        /// value is returned unchanged because only null or empty is tested.
        /// </summary>
        private static string GetStatus(IntegrationJob integrationJob, string defaultStatus)
        {
            var integrationJobParameter = integrationJob.IntegrationJobParameters.FirstOrDefault(o => o.JobDefinitionParameter.Name.Equals("Status", StringComparison.OrdinalIgnoreCase));

            if (integrationJobParameter == null)
            {
                return defaultStatus;
            }

            var status = integrationJobParameter.Value;

            if (string.IsNullOrEmpty(status))
            {
                status = defaultStatus;
            }

            return status;
        }
    }
}
