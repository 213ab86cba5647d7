/*
 * Holds the settings of one PIM refresh or publish job run and decides whether that job may run in
 * the configured environment. CanPublish and CanExecuteJob both depend on the job object passed in
 * through the set-only IntegrationJob property, together with Status, EarliestPublishedDate and
 * Environment.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim
{
    using System;
    using System.Threading;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
    using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

    internal sealed class RefreshJobParameters
    {
        internal const string ApprovedStatus = "APPROVED";

        internal const string PublishedStatus = "PUBLISHED";
        private JobPostprocessorJalnotecPimDataSyncBase? integrationJob;

        public int PageSize { get; set; }

        public bool DisableDataDeletes { get; set; }

        public bool EnableFeaturePreview { get; set; }

        internal bool ForceRefresh { get; set; }

        internal bool ConvertTranslationData { get; set; }

        /// <summary>
        /// Write-only from outside; the job is read only by CanPublish and CanExecuteJob.
        /// </summary>
        internal JobPostprocessorJalnotecPimDataSyncBase? IntegrationJob
        {
            set => integrationJob = value;
        }

        public string Environment { get; set; } = string.Empty;

        public bool IsDebugMode { get; set; }

        public string Status
        {
            get; set;
        } = string.Empty;

        public string EarliestPublishedDate
        {
            get; set;
        } = string.Empty;

        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// True for a publish job, or when Status is APPROVED and EarliestPublishedDate holds the
        /// literal text "null". With the empty-string defaults only a publish job qualifies.
        /// </summary>
        public bool CanPublish()
        {
            return integrationJob is JobPostprocessorJalnotecPimPublish || (ApprovedStatus.EqualsIgnoreCase(this.Status) && this.EarliestPublishedDate.Equals("null", StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsProductionEnvironment()
        {
            return this.Environment.StartsWithCaseInsensitive("prod");
        }

        /// <summary>
        /// A refresh job runs when ForceRefresh is set or when the environment is not a publish
        /// environment. Any other job runs only in a publish environment where CanPublish holds,
        /// since canPublish is always false for a refresh job. Otherwise the error names the other
        /// job type: a refresh job in a publish environment is told to use publish, and anything
        /// else is told to use refresh.
        /// </summary>
        internal bool CanExecuteJob(PimSettingsResponse pimSettings)
        {
            if (pimSettings is null)
            {
                throw new ArgumentNullException(nameof(pimSettings));
            }

            var isPublishEnvironment = pimSettings.IsPublishEnvironment(this.Environment);
            var isRefreshJob = this.integrationJob is JobPostprocessorJalnotecPimRefresh;
            var canPublish = this.CanPublish() && isRefreshJob is false;

            if (isRefreshJob && this.ForceRefresh)
            {
                return true;
            }

            if (isPublishEnvironment && canPublish)
            {
                return true;
            }

            if (isPublishEnvironment is false && canPublish is false && isRefreshJob)
            {
                return true;
            }

            var requiredJob = isRefreshJob ? "publish" : "refresh";

            this.integrationJob?.JobLogger?.Error($"Unable to execute the {this.integrationJob.GetType().Name} job has invalid environment configuration for PIM and Commerce. Please use the {requiredJob} job for {this.Environment}!");

            return false;
        }
    }
}
