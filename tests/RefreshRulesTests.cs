/*
 * Tests the refresh job rules. The theory checks CanPublish and CanExecuteJob for each job type
 * against settings that name "PROD" as the publishing environment. The fact checks which values
 * RefreshParameterProvider falls back to when job parameters are blank or cannot be parsed, and
 * which sources take precedence. Jobs are made with GetUninitializedObject, so their constructors
 * never run and only the fields the tests set are filled in.
 */
using System.Runtime.CompilerServices;
using Jalnotec.Common.Providers;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.SystemSettings;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
using Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
using Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

public class RefreshRulesTests
{
    /// <summary>
    /// The rows expect "Prod" to match the "PROD" setting. A publish job runs only there, and a
    /// refresh job runs only elsewhere unless ForceRefresh is set. CanPublish is expected for an
    /// approved refresh without a date, and for a publish job.
    /// </summary>
    [Theory]
    [InlineData(typeof(JobPostprocessorJalnotecPimPublish), "Prod", "PENDING", "2026-01-01", false, true, true)]
    [InlineData(typeof(JobPostprocessorJalnotecPimPublish), "Test", "PENDING", "2026-01-01", false, true, false)]
    [InlineData(typeof(JobPostprocessorJalnotecPimRefresh), "Test", "PENDING", "2026-01-01", false, false, true)]
    [InlineData(typeof(JobPostprocessorJalnotecPimRefresh), "Test", "approved", "null", false, true, true)]
    [InlineData(typeof(JobPostprocessorJalnotecPimRefresh), "Prod", "PENDING", "null", false, false, false)]
    [InlineData(typeof(JobPostprocessorJalnotecPimRefresh), "Prod", "PENDING", "null", true, false, true)]
    public void Publish_and_refresh_jobs_run_only_in_their_environment(Type jobType, string environment, string status, string earliestPublishedDate, bool forceRefresh, bool canPublish, bool canExecute)
    {
        var parameters = new RefreshJobParameters
        {
            Environment = environment,
            Status = status,
            EarliestPublishedDate = earliestPublishedDate,
            ForceRefresh = forceRefresh,
            IntegrationJob = (JobPostprocessorJalnotecPimDataSyncBase)RuntimeHelpers.GetUninitializedObject(jobType),
        };
        // A single setting gives the publishing environment that CanExecuteJob compares against.
        var settings = new PimSettingsResponse { new() { Name = PimSettingsResponse.PublishingEnvironmentSettingName, Value = "PROD" } };

        Assert.Equal(canPublish, parameters.CanPublish());
        Assert.Equal(canExecute, parameters.CanExecuteJob(settings));
    }

    [Fact]
    public void Parameters_fall_back_when_the_job_leaves_them_out()
    {
        // A new provider has no "Environment" setting, which makes the environment fall back to
        // "Other".
        AppSettingProvider.Current = new AppSettingProvider();
        var job = (JobPostprocessorJalnotecPimDataSyncBase)RuntimeHelpers.GetUninitializedObject(typeof(JobPostprocessorJalnotecPimRefresh));
        job.IntegrationJob = new IntegrationJob { JobDefinition = new JobDefinition() };
        // A blank status falls back to "APPROVED", and a non-numeric lookback leaves the date as
        // the string "null".
        Parameter(job, "Status", " ");
        Parameter(job, "LookbackDays", "seven");
        // With default general settings and no batch size on the definition, the page size is
        // expected to be 50.
        var provider = new RefreshParameterProvider(new IntegrationGeneralSettings()) { DateTimeProvider = new FixedTime() };

        var fallback = provider.GetParameters(job, default);
        Assert.Equal(("Other", "APPROVED", "null", 50), (fallback.Environment, fallback.Status, fallback.EarliestPublishedDate, fallback.PageSize));

        AppSettingProvider.Current.Settings["Environment"] = "Staging";
        // The earlier parameters are cleared so they do not sit alongside the new ones.
        job.IntegrationJob.IntegrationJobParameters.Clear();
        Parameter(job, "Status", "PUBLISHED");
        // Seven days back from the fixed clock gives the expected date, formatted as
        // year-month-day.
        Parameter(job, "LookbackDays", "7");
        Parameter(job, "DisableDataDeletes", "TRUE");
        // With no batch size on the job definition, the general ProcessingBatchSize of 20 becomes
        // the page size.
        var general = new RefreshParameterProvider(new IntegrationGeneralSettings { ProcessingBatchSize = 20 }) { DateTimeProvider = new FixedTime() };
        var given = general.GetParameters(job, default);
        Assert.Equal(("Staging", "PUBLISHED", "2026-12-06", 20, true), (given.Environment, given.Status, given.EarliestPublishedDate, given.PageSize, given.DisableDataDeletes));

        // The definition's RefreshBatchSize of 5 wins over the general setting of 20.
        job.IntegrationJob.JobDefinition.RefreshBatchSize = 5;
        Assert.Equal(5, general.GetParameters(job, default).PageSize);
    }

    /// <summary>
    /// Parameters are matched by the name on their definition parameter, so the helper sets only
    /// that name and the value.
    /// </summary>
    private static void Parameter(JobPostprocessorJalnotecPimDataSyncBase job, string name, string value) =>
        job.IntegrationJob.IntegrationJobParameters.Add(new IntegrationJobParameter { JobDefinitionParameter = new JobDefinitionParameter { Name = name }, Value = value });

    /// <summary>
    /// The clock is pinned so the computed lookback date is the same on every run.
    /// </summary>
    private sealed class FixedTime : DateTimeProvider
    {
        public override DateTimeOffset Now => new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
    }
}
