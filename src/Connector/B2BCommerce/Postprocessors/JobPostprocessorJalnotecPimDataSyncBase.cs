/*
 * Syncs PIM data into Commerce. ExecuteAsync checks the refresh parameters against the PIM
 * settings and polls the connector until its dynamic-category initialization is done. It then runs
 * either the rewrite path (audits guarded by stored data actions, then a protobuf sync) or the
 * paged OldRefreshJob path, and ends with a finalize request. OldRefreshJob pulls audits and
 * products as JSON pages converted to DataSets, processes each page and, when publishing is
 * allowed, posts it back. Without publishing or feature preview, it bulk-loads PIM category data
 * into temp tables on one SQL connection and merges them into Commerce tables.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using global::Jalnotec.Common.Extensions;
    using global::Jalnotec.Common.Providers;
    using global::Jalnotec.Core.Interfaces.Data;
    using global::Jalnotec.Core.Interfaces.Plugins;
    using global::Jalnotec.Core.Interfaces.Providers;
    using global::Jalnotec.Core.SystemSetting.Groups.Integration;
    using global::Jalnotec.Data.Entities;
    using global::Jalnotec.Data.Repositories.Interfaces;
    using global::Jalnotec.Integration.WebService.Interfaces;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Factories;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using global::Jalnotec.Pim.Connector.B2BCommerce.Models;
    using Microsoft.Data.SqlClient;
    using Microsoft.EntityFrameworkCore;
    using Newtonsoft.Json;
    using RefreshJobParameters = global::Jalnotec.Pim.Connector.B2BCommerce.Features.RefreshDataFromPim.RefreshJobParameters;

    /// <summary>Base class for jalnotec pim connector postprocessors that syncs data.</summary>
    internal abstract class JobPostprocessorJalnotecPimDataSyncBase : JobPostprocessorJalnotecPimBase
    {
        /// <summary>
        /// Services used by ExecuteAsync and passed on to each OldRefreshJob that
        /// CreateOldRefreshJob builds; pimDbDataAccess also stores and clears the data-action
        /// markers that ProcessAudit checks.
        /// </summary>
        private readonly IJalnotecPimRefreshService jalnotecPimRefreshService;
        private readonly IRefreshParameterProvider jalnotecPimRefreshParameterProvider;
        private readonly IDataAccess pimDbDataAccess;
        private readonly HttpConnectionHandler connectionHandler;
        private readonly IJalnotecPimRefreshEntityManager entityManager;
        private readonly IProtobufSyncHandler protobufSyncHandler;

        /// <summary>Initializes a new instance of the <see cref="JobPostprocessorJalnotecPimDataSyncBase" /> class.</summary>
        /// <param name="unitOfWorkFactory">The unit of work factory.</param>
        /// <param name="jalnotecPimApiService">The jalnotec PIM API service to be used with this job.</param>
        /// <param name="jalnotecPimRefreshService">The jalnotec PIM refresh service to be used with this job.</param>
        /// <param name="jalnotecPimRefreshParameterProvider">Provider of <see cref="RefreshJobParameters"/> for the job being run.</param>
        /// <param name="integrationConnectorSettings">The integration connector settings.</param>
        /// <param name="pimDbDataAccess">The connector database access: data actions, id mappings and product lookups.</param>
        /// <param name="httpConnectionHandler">A service for communicating with connector's API</param>
        /// <param name="entityManager">A service for doing entity specific publish options</param>
        /// <param name="protobufSyncHandler">A service for publishing protobuf data</param>
        /// <param name="databaseInitRunner">The database initialization runner.</param>
        protected JobPostprocessorJalnotecPimDataSyncBase(
            IUnitOfWorkFactory unitOfWorkFactory,
            IJalnotecPimApiService jalnotecPimApiService,
            IJalnotecPimRefreshService jalnotecPimRefreshService,
            IRefreshParameterProvider jalnotecPimRefreshParameterProvider,
            IntegrationConnectorSettings integrationConnectorSettings,
            IDataAccess pimDbDataAccess,
            HttpConnectionHandler httpConnectionHandler,
            IJalnotecPimRefreshEntityManager entityManager,
            IProtobufSyncHandler protobufSyncHandler,
            DatabaseInitRunner databaseInitRunner)
            : base(unitOfWorkFactory, jalnotecPimApiService, integrationConnectorSettings, databaseInitRunner)
        {
            this.jalnotecPimRefreshService = jalnotecPimRefreshService;
            this.jalnotecPimRefreshParameterProvider = jalnotecPimRefreshParameterProvider;
            this.pimDbDataAccess = pimDbDataAccess;
            connectionHandler = httpConnectionHandler;
            this.entityManager = entityManager;
            this.protobufSyncHandler = protobufSyncHandler;
        }

        /// <summary>
        /// Used for testing only
        /// </summary>
        internal Action<RefreshJobParameters> TestModifierRefreshParameters { get; set; }

        /// <inheritdoc/>
        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Parameters come from the provider for this job instance. The optional test hook on
            // the next line changes this same object in place, so its changes are seen by
            // CanExecuteJob and by every later check.
            var refreshParams = jalnotecPimRefreshParameterProvider.GetParameters(this, cancellationToken);
            TestModifierRefreshParameters?.Invoke(refreshParams);
            // This request carries the PIM credentials and base URL from the integration
            // connection. It is reused as the template for every later connector call: settings,
            // initialization polling, the data context, the protobuf sync and the finalize
            // request.
            var featureFlagRequest = new GetFeatureFlagsRequest
            {
                CancellationToken = cancellationToken,
                Logger = JobLogger,
                ClientId = JalnotecPimIntegrationConnection.LogOn,
                ClientSecret = JalnotecPimIntegrationConnection.Password,
                EndpointBase = new Uri(JalnotecPimIntegrationConnection.Url),
            };

            // The PIM settings are fetched first because CanExecuteJob decides from them whether
            // the job runs at all; a false result ends the job before any polling, context
            // building or finalize call.
            var pimSettings = await this.connectionHandler.GetStringDataAs<PimSettingsResponse>(
                new GetPimSettingsRequest(featureFlagRequest));

            if (!refreshParams.CanExecuteJob(pimSettings))
            {
                return;
            }

            // Waits until the connector reports that its initialization is done. The property
            // pattern treats any result whose ExecutedProductToDynamicCategoryAssignments is not
            // true as a failure, so the job logs an error and stops without sending finalize.
            if ((await this.InitDataForDynamicCategories(featureFlagRequest, cancellationToken).ConfigureAwait(false))
                is not { ExecutedProductToDynamicCategoryAssignments: true })
            {
                this.JobLogger.Error("Unable to run job due to product to category assignment failed.");
                return;
            }

            // The data context bundles the feature flags fetched from the connector with the
            // refresh parameters; both the rewrite path and OldRefreshJob read their settings from
            // it.
            var context =
                await DataContext.CreateFrom(this.connectionHandler, featureFlagRequest, refreshParams).ConfigureAwait(false);

            // Three cases. With the rewrite flag on, the audits run (only when publishing is
            // allowed), then the protobuf sync and finalize, and the method returns. Feature
            // preview with the flag off runs only the protobuf sync and then falls through to the
            // older path below. With neither set, the method goes straight to the older path.
            var rewriteFeatureEnabled = context.FeatureFlags.IsRewriteEnabled();
            if (rewriteFeatureEnabled || refreshParams.EnableFeaturePreview)
            {
                if (rewriteFeatureEnabled && refreshParams.CanPublish())
                {
                    // Each audit is skipped while its marker is recorded, because ProcessAudit
                    // checks it first. Page 0 starts the audit loop at the first row offset.
                    this.ProcessAudit(
                        context,
                        DataActions.RanPropertyAudits,
                        static (job, @params) => job.RefreshAndPublishPropertyAudits(0, @params));

                    this.ProcessAudit(
                        context,
                        DataActions.RanCategoryAudits,
                        static (job, @params) => job.RefreshAndPublishCategoryTreeAudits(0, @params));
                }

                // The protobuf sync runs for both the rewrite flag and feature preview, after any
                // audits in this block have finished.
                await this.protobufSyncHandler.Handle(context, featureFlagRequest).ConfigureAwait(false);

                if (rewriteFeatureEnabled)
                {
                    // With the rewrite flag on, finalize is sent here and the method returns, so
                    // the marker cleanup, the variant swatch step and OldRefreshJob below never
                    // run.
                    await this.connectionHandler.GetStringDataAs<object>(new FinalizeGetProductsForPublishingRequest(featureFlagRequest));

                    return;
                }
            }

            // Reaching this line means the rewrite path did not finish the job, so the audit
            // markers that ProcessAudit saved under this context are cleared. On the next run with
            // the rewrite flag on, both audits run again.
            this.pimDbDataAccess.DeleteDataActionsForContext("commerce-performance-rewrite");

            // Variant types are processed under a fresh data provider configuration. The
            // configuration returned by CreateNewConfigAndReturnPrevious is set back on the data
            // provider once processing returns, so the repository work in OldRefreshJob uses the
            // previous settings.
            if (context.FeatureFlags.UsesVariantSwatches())
            {
                var previousConfig = ProtobufSyncHandler.CreateNewConfigAndReturnPrevious(this.entityManager.UnitOfWork);
                await ProcessStyleClassesAndTraitsHandler.ProcessVariantTypes(
                    context,
                    this.entityManager.UnitOfWork,
                    500).ConfigureAwait(false);

                this.entityManager.UnitOfWork.DataProvider.SetConfiguration(previousConfig);
            }

            // Runs the older paged job: audits or the category tree SQL sync, depending on the
            // parameters, and then products.
            await CreateOldRefreshJob().Execute(context).ConfigureAwait(false);

            // Property translation data is converted into the translations dictionary only when
            // the parameters ask for it, and only after all product pages are done.
            if (refreshParams.ConvertTranslationData)
            {
                this.jalnotecPimRefreshService.ProcessPropertyTranslationsDataToTranslationsDictionary();
            }

            // This is the same finalize request the rewrite path sends; on the older path it is
            // sent last.
            await this.connectionHandler.GetStringDataAs<object>(new FinalizeGetProductsForPublishingRequest(featureFlagRequest));
        }

        /// <summary>
        /// Polls the connector's initialization endpoint until a response has IsDone set. The first
        /// call is made at once and each later call waits 10 seconds; cancelling the token during a
        /// wait throws and ends the job. A null response keeps the loop going, so the value
        /// returned is never null. Example: if the third call reports done, there are two 10-second
        /// waits, about 20 seconds in all.
        /// </summary>
        private async Task<InitializeGetProductsForPublishingV2Request.InitialGetProductsForPublishingV2Response?> InitDataForDynamicCategories(
            GetFeatureFlagsRequest featureFlagRequest,
            CancellationToken cancellationToken)
        {
            var isFirstRequest = true;
            // Every poll in this run sends the same session id, built from the fixed prefix and a
            // new GUID, so separate job runs never share a session id.
            var sessionId = $"InitDataForDynamicCategories{Guid.NewGuid()}";
            InitializeGetProductsForPublishingV2Request.InitialGetProductsForPublishingV2Response? initialResponse = null;

            while (initialResponse?.IsDone != true)
            {
                if (!isFirstRequest)
                {
                    await Task.Delay(10000, cancellationToken);
                }

                isFirstRequest = false;
                initialResponse = await this.connectionHandler
                    .GetStringDataAs<InitializeGetProductsForPublishingV2Request.InitialGetProductsForPublishingV2Response>(
                    new InitializeGetProductsForPublishingV2Request(featureFlagRequest, sessionId));
            }

            return initialResponse;
        }

        /// <summary>
        /// Builds a new OldRefreshJob from this job's unit of work, API service, logger, refresh
        /// service, connection, data access and HTTP handler. ProcessAudit and ExecuteAsync each
        /// get their own instance, which holds no state of its own beyond these references.
        /// </summary>
        private OldRefreshJob CreateOldRefreshJob()
        {
            return new OldRefreshJob(
                this.UnitOfWork,
                this.JalnotecPimApiService,
                this.JobLogger,
                this.jalnotecPimRefreshService,
                this.JalnotecPimIntegrationConnection,
                this.pimDbDataAccess,
                this.connectionHandler);
        }

        /// <summary>
        /// Runs one audit action unless its data action is already recorded. On success, it saves a
        /// marker under the commerce-performance-rewrite context, which ExecuteAsync deletes when
        /// the older path runs. Any exception, from the action or from saving the marker, is only
        /// logged as a warning; no marker is then stored, so the audit runs again on the next
        /// rewrite run.
        /// </summary>
        private void ProcessAudit(
            DataContext context,
            DataActions dataAction,
            Action<OldRefreshJob, RefreshJobParameters> action)
        {
            // The result is compared with true explicitly, so any other result lets the action
            // run.
            if (this.pimDbDataAccess.CheckForDataAction(dataAction) == true)
            {
                return;
            }

            try
            {
                action.Invoke(this.CreateOldRefreshJob(), context.RefreshJobParameters);
                this.pimDbDataAccess.SaveDataAction(
                    new DataAction
                    {
                        ActionName = dataAction.ToString(),
                        Context = "commerce-performance-rewrite",
                    });
            }
            catch
            {
                this.JobLogger.Warning($"Unable to complete data action {dataAction}");
            }
        }

        /// <summary>
        /// Older paged refresh. Each loop fetches a page of JSON, converts it to a DataSet,
        /// processes it through the refresh service and may post it back for publishing, repeating
        /// until a fetch returns no rows. It also holds the direct SQL category tree sync that is
        /// used when publishing is off.
        /// </summary>
        internal class OldRefreshJob
        {
            /// <summary>
            /// Relative paths passed to the PIM API service for the fetch and publish calls below.
            /// </summary>
            private const string GetProductsForPublishingApiPath = "odata/products/getproductsforpublishing";
            private const string GetCategoryTreeAuditsForPublishingApiPath = "odata/CategoryTreeAudits/GetApprovedCategoryTreesForPublishing";

            private const string GetCategoryTreePropertyAuditsForPublishingApiPath =
                "odata/CategoryTreePropertyAudits/GetApprovedCategoryTreePropertiesForPublishing";

            private const string PublishProductsApiPath = "odata/products/publishproducts/";
            private const string PublishPropertyAuditsApiPath = "odata/propertyaudits/publish";
            private const string PublishCategoryTreeAuditsApiPath = "odata/categorytreeaudits/publish";

            private const string PublishCategoryTreePropertyAuditsApiPath = "odata/categorytreepropertyaudits/publish";

            /// <summary>
            /// Name of the table that every product DataSet must contain. GetRequiredDataTable
            /// looks it up by this name, while the audit loops read the first table of their
            /// DataSet instead.
            /// </summary>
            private const string Product = "Product";

            private readonly IUnitOfWork unitOfWork;
            private readonly IJalnotecPimApiService apiService;
            private readonly IJobLogger jobLogger;
            private readonly IJalnotecPimRefreshService refreshService;
            private readonly IntegrationConnection integrationConnection;
            private readonly IDataAccess pimDbDataAccess;
            private readonly HttpConnectionHandler httpConnectionHandler;

            public OldRefreshJob(
                IUnitOfWork unitOfWork,
                IJalnotecPimApiService jalnotecPimApiService,
                IJobLogger jobLogger,
                IJalnotecPimRefreshService jalnotecPimRefreshService,
                IntegrationConnection jalnotecPimIntegrationConnection,
                IDataAccess pimDbDataAccess,
                HttpConnectionHandler httpConnectionHandler)
            {
                this.unitOfWork = unitOfWork;
                this.apiService = jalnotecPimApiService;
                this.jobLogger = jobLogger;
                this.refreshService = jalnotecPimRefreshService;
                this.integrationConnection = jalnotecPimIntegrationConnection;
                this.pimDbDataAccess = pimDbDataAccess;
                this.httpConnectionHandler = httpConnectionHandler;
            }

            /// <summary>
            /// Sets the logger on both services first, so everything below logs to this job. When
            /// publishing is allowed, all three audit types are refreshed and published; otherwise
            /// the category tree SQL sync runs, unless feature preview is on. Products are
            /// processed in every case, starting at offset 0.
            /// </summary>
            public async Task Execute(DataContext jobContext)
            {
                var page = 0;

                var refreshJobParameters = jobContext.RefreshJobParameters;

                this.refreshService.SetJobLogger(this.jobLogger);
                this.apiService.SetJobLogger(this.jobLogger);

                if (refreshJobParameters.CanPublish())
                {
                    this.RefreshAndPublishPropertyAudits(page, refreshJobParameters);
                    this.RefreshAndPublishCategoryTreeAudits(page, refreshJobParameters);
                    this.RefreshAndPublishCategoryTreePropertyAudits(page, refreshJobParameters);
                }
                else if (!jobContext.RefreshJobParameters.EnableFeaturePreview)
                {
                    this.SyncCategoryTreesForRefresh(refreshJobParameters.CancellationToken);
                }

                await this.RefreshAndPublishProducts(page, jobContext);
            }

            /// <summary>
            /// Property audit loop. The page value is a row offset: with publishing off, it grows
            /// by pageSize after each page, so pageSize 100 gives offsets 0, 100, 200. With
            /// publishing on, the offset stays where it started and the same offset is fetched
            /// again after each publish post. Either way, the loop ends only when a fetch returns
            /// no rows in its first table.
            /// </summary>
            public void RefreshAndPublishPropertyAudits(int page, RefreshJobParameters refreshJobParameters)
            {
                var environment = refreshJobParameters.Environment;
                var pageSize = refreshJobParameters.PageSize;
                var ct = refreshJobParameters.CancellationToken;

                this.jobLogger.Debug("RefreshAndPublishPropertyAudits Started.");

                // This fetch takes the cancellation token directly; the category tree fetches
                // below get only the path, environment, page size and offset.
                var response = this.apiService.DoGetApprovedPropertiesForPublishing(
                    this.integrationConnection,
                    environment,
                    pageSize,
                    page,
                    ct);

                // GetDataSetFromJsonResult throws InvalidOperationException on a response it
                // cannot convert, and that ends this loop and the job.
                var set = GetDataSetFromJsonResult(response);

                // currentCount is the number of rows in this page and totalCount the running sum.
                // The logged range is totalCount - currentCount + 1 to totalCount; pages of 100
                // then 40 log 1 to 100, then 101 to 140.
                var currentCount = set.Tables[0].Rows.Count;
                var totalCount = currentCount;

                while (currentCount > 0)
                {
                    // Cancellation is checked once per page, before processing, so a page that has
                    // been processed is still posted before the next check.
                    ct.ThrowIfCancellationRequested();

                    this.jobLogger.Info($"Processing property audits {totalCount - currentCount + 1} to {totalCount}");

                    // The page is processed before it is published, so if processing throws, the
                    // page is never posted.
                    this.refreshService.ProcessPropertyAuditDataSet(set);

                    if (refreshJobParameters.CanPublish())
                    {
                        this.jobLogger.Info($"Publishing property audits {totalCount - currentCount + 1} to {totalCount}");

                        this.apiService.DoPostRequest(
                            this.integrationConnection,
                            PublishPropertyAuditsApiPath,
                            JalnotecPimPublishRequestFactory.GetPublishPropertyAuditsRequest(set));
                    }
                    else
                    {
                        page += pageSize;
                    }

                    response = this.apiService.DoGetApprovedPropertiesForPublishing(
                        this.integrationConnection,
                        environment,
                        pageSize,
                        page,
                        ct);

                    set = GetDataSetFromJsonResult(response);

                    currentCount = set.Tables[0].Rows.Count;
                    totalCount += currentCount;
                }

                this.jobLogger.Debug("RefreshAndPublishPropertyAudits Finished.");
            }

            /// <summary>
            /// Category tree audit loop. Unlike the property loop, it always posts each processed
            /// page and never changes page, so every fetch uses the starting offset, and the loop
            /// ends when a fetch at that offset comes back empty. It sets the refresh service
            /// logger itself, which matters when ProcessAudit calls it directly without going
            /// through Execute.
            /// </summary>
            public void RefreshAndPublishCategoryTreeAudits(int page, RefreshJobParameters refreshJobParameters)
            {
                var environment = refreshJobParameters.Environment;
                var pageSize = refreshJobParameters.PageSize;

                this.refreshService.SetJobLogger(this.jobLogger);

                this.jobLogger.Debug("RefreshAndPublishCategoryTreeAudits Started.");

                var response = this.apiService.DoGetEntitiesForPublishingRequest(
                    this.integrationConnection,
                    GetCategoryTreeAuditsForPublishingApiPath,
                    environment,
                    pageSize,
                    page);

                var set = GetDataSetFromJsonResult(response);

                var currentCount = set.Tables[0].Rows.Count;
                var totalCount = currentCount;

                while (currentCount > 0)
                {
                    refreshJobParameters.CancellationToken.ThrowIfCancellationRequested();

                    this.jobLogger.Info($"Processing category tree audits {totalCount - currentCount + 1} to {totalCount}");

                    // Each page is passed to the refresh service both as audit data and as
                    // category translation data before it is posted.
                    this.refreshService.ProcessCategoryTreeAuditDataSet(set);
                    this.refreshService.ProcessCategoryTranslationDataSet(set);
                    this.jobLogger.Info($"Publishing category tree audits {totalCount - currentCount + 1} to {totalCount}");

                    this.apiService.DoPostRequest(
                        this.integrationConnection,
                        PublishCategoryTreeAuditsApiPath,
                        JalnotecPimPublishRequestFactory.GetPublishCategoryTreeAuditsRequest(set));

                    response = this.apiService.DoGetEntitiesForPublishingRequest(
                        this.integrationConnection,
                        GetCategoryTreeAuditsForPublishingApiPath,
                        environment,
                        pageSize,
                        page);

                    set = GetDataSetFromJsonResult(response);

                    currentCount = set.Tables[0].Rows.Count;
                    totalCount += currentCount;
                }

                this.jobLogger.Debug("RefreshAndPublishCategoryTreeAudits Finished.");
            }

            /// <summary>
            /// Category tree property audit loop, run only from Execute when publishing is allowed.
            /// Like the category tree loop, it always posts each page and keeps page fixed,
            /// stopping when a fetch at that offset returns no rows.
            /// </summary>
            private void RefreshAndPublishCategoryTreePropertyAudits(int page, RefreshJobParameters refreshJobParameters)
            {
                var environment = refreshJobParameters.Environment;
                var pageSize = refreshJobParameters.PageSize;
                var ct = refreshJobParameters.CancellationToken;

                this.jobLogger.Debug("RefreshAndPublishCategoryTreePropertyAudits Started.");

                var response = this.apiService.DoGetEntitiesForPublishingRequest(
                    this.integrationConnection,
                    GetCategoryTreePropertyAuditsForPublishingApiPath,
                    environment,
                    pageSize,
                    page);

                var set = GetDataSetFromJsonResult(response);

                var currentCount = set.Tables[0].Rows.Count;
                var totalCount = currentCount;

                while (currentCount > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    this.jobLogger.Info(
                        $"Processing category tree property audits {totalCount - currentCount + 1} to {totalCount}");

                    this.refreshService.ProcessCategoryTreePropertyAuditDataSet(set);
                    this.jobLogger.Info(
                        $"Publishing category tree property audits {totalCount - currentCount + 1} to {totalCount}");

                    this.apiService.DoPostRequest(
                        this.integrationConnection,
                        PublishCategoryTreePropertyAuditsApiPath,
                        JalnotecPimPublishRequestFactory.GetPublishCategoryTreePropertyAuditsRequest(set));

                    response = this.apiService.DoGetEntitiesForPublishingRequest(
                        this.integrationConnection,
                        GetCategoryTreePropertyAuditsForPublishingApiPath,
                        environment,
                        pageSize,
                        page);

                    set = GetDataSetFromJsonResult(response);

                    currentCount = set.Tables[0].Rows.Count;
                    totalCount += currentCount;
                }

                this.jobLogger.Debug("RefreshAndPublishCategoryTreePropertyAudits Finished.");
            }

            /// <summary>
            /// Product loop. It works like the property audit loop: the offset grows by pageSize
            /// only when publishing is off. Product fetches also filter by status and earliest
            /// published date, and rows are counted in the required Product table. One
            /// PimRefreshContext is shared by all pages; its CurrentDataset is replaced for each
            /// new page, and the context is disposed when the method ends.
            /// </summary>
            private async Task RefreshAndPublishProducts(int page, DataContext jobContext)
            {
                var refreshJobParameters = jobContext.RefreshJobParameters;
                var environment = refreshJobParameters.Environment;
                var pageSize = refreshJobParameters.PageSize;
                var status = refreshJobParameters.Status;
                var earliestPublishedDate = refreshJobParameters.EarliestPublishedDate;
                var ct = refreshJobParameters.CancellationToken;

                this.jobLogger.Debug("RefreshAndPublishProducts Started.");

                var response = this.apiService.DoGetEntitiesForPublishingRequest(
                    this.integrationConnection,
                    GetProductsForPublishingApiPath,
                    environment,
                    status,
                    earliestPublishedDate,
                    pageSize,
                    page);

                var dataSet = GetDataSetFromJsonResult(response);

                var currentCount = dataSet.GetRequiredDataTable(Product).Rows.Count;
                var totalCount = currentCount;

                using var refreshContext = new PimRefreshContext
                                     {
                                         CurrentDataset = dataSet,
                                         JobContext = jobContext,
                                     };

                while (currentCount > 0)
                {
                    ct.ThrowIfCancellationRequested();

                    // Style classes, with their traits and trait values, are loaded again from the
                    // repository before every page, keyed by Id, and stored on the job context
                    // where ProcessProductDataSet can reach them.
                    jobContext.ExistingStyleClasses = this.unitOfWork.GetRepository<StyleClass>()
                                                            .GetTable()
                                                            .Include(o => o.StyleTraits).ThenInclude(p => p.StyleTraitValues).ToDictionary(o => o.Id);

                    this.jobLogger.Info($"Processing products {totalCount - currentCount + 1} to {totalCount}");

                    // ProcessProductDataSet reads the current page through refreshContext, so
                    // CurrentDataset must point at the newest page before each call; it is updated
                    // after every fetch below.
                    await this.refreshService.ProcessProductDataSet(refreshContext);

                    if (refreshJobParameters.CanPublish())
                    {
                        this.jobLogger.Info($"Publishing products {totalCount - currentCount + 1} to {totalCount}");

                        this.apiService.DoPostRequest(
                            this.integrationConnection,
                            PublishProductsApiPath,
                            JalnotecPimPublishRequestFactory.GetPublishProductsRequest(dataSet));
                    }
                    else
                    {
                        page += pageSize;
                    }

                    response = this.apiService.DoGetEntitiesForPublishingRequest(
                        this.integrationConnection,
                        GetProductsForPublishingApiPath,
                        environment,
                        status,
                        earliestPublishedDate,
                        pageSize,
                        page);

                    dataSet = GetDataSetFromJsonResult(response);
                    // Keeps the shared context on the page just fetched; without this line, the
                    // next pass would process the previous page again.
                    refreshContext.CurrentDataset = dataSet;

                    currentCount = dataSet.GetRequiredDataTable(Product).Rows.Count;
                    totalCount += currentCount;
                }

                this.jobLogger.Debug("RefreshAndPublishProducts Finished.");
            }

            /// <summary>
            /// Runs the SQL category tree sync on its own SqlConnection, opened from the current
            /// connection string and separate from the unit of work. Both steps must use this one
            /// connection, because the temp tables the load creates exist only in this session, and
            /// the load must run first. Disposing the connection when the method ends removes any
            /// temp tables that are left.
            /// </summary>
            internal void SyncCategoryTreesForRefresh(CancellationToken cancellationToken)
            {
                using var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString);
                connection.Open();

                this.BulkLoadPimCategoriesIntoWorkTable(connection, cancellationToken);
                this.SyncPimCategoryWorkTablesWithCommerce(connection, cancellationToken);
            }

            /// <summary>
            /// Creates the session temp tables and fills the PIM ones from the API: category trees,
            /// taxonomy-website pairs, websites, category tree properties, translations, properties
            /// and property values. #CategoryWork and #NewCategoryContent are only created here;
            /// SyncPimCategoryWorkTablesWithCommerce fills them. One SqlBulkCopy is reused by
            /// switching its destination and clearing its column mappings before each table, and
            /// each DataTable is written and cleared per API batch, so only one batch is held in
            /// memory at a time.
            /// </summary>
            private void BulkLoadPimCategoriesIntoWorkTable(
                SqlConnection connection,
                CancellationToken cancellationToken)
            {
                var languageRepository = this.unitOfWork.GetTypedRepository<ILanguageRepository>();
                using var command = new SqlCommand
                {
                    Connection = connection,
                    CommandText =
                        """
                        CREATE TABLE #PimCategoryTrees (
                            Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                            ParentId UNIQUEIDENTIFIER NULL,
                            Name NVARCHAR(255) NOT NULL,
                            Description NVARCHAR(MAX) NOT NULL,
                            UrlSegment NVARCHAR(255) NOT NULL,
                            ActivateOn DATETIMEOFFSET(7) NULL,
                            DeactivateOn DATETIMEOFFSET(7) NULL,
                            DisplaySequence INT NOT NULL,
                            ExcludedFromDynamicRecommendations BIT NOT NULL,
                            MetaDescription NVARCHAR(MAX) NOT NULL,
                            MetaKeywords NVARCHAR(MAX) NOT NULL,
                            PageTitle NVARCHAR(1024) NOT NULL,
                            OpenGraphTitle NVARCHAR(2048) NOT NULL,
                            OpenGraphUrl NVARCHAR(2048) NOT NULL,
                            OpenGraphImageUrl NVARCHAR(1024) NOT NULL,
                            ImageUrlSmall NVARCHAR(1024) NOT NULL,
                            SmallImageAssetId UNIQUEIDENTIFIER NULL,
                            ImageUrlLarge NVARCHAR(1024) NOT NULL,
                            ImageAltText NVARCHAR(1024) NOT NULL,
                            CategoryTaxonomyId UNIQUEIDENTIFIER NOT NULL
                        )

                        CREATE TABLE #PimCategoryTaxonomies (
                            Id UNIQUEIDENTIFIER NOT NULL,
                            WebsiteId UNIQUEIDENTIFIER NOT NULL,
                            CONSTRAINT PK_PimCategoryTaxonomies PRIMARY KEY (Id, WebsiteId)
                        )

                        CREATE TABLE #PimWebsites (
                            Id UNIQUEIDENTIFIER NOT NULL,
                            IscWebsiteId UNIQUEIDENTIFIER NOT NULL,
                            Name NVARCHAR(100) NOT NULL,
                            CONSTRAINT PK_PimWebsites PRIMARY KEY (Id, IscWebsiteId)
                        )

                        CREATE TABLE #CategoryWork (
                            Id UNIQUEIDENTIFIER NULL DEFAULT NEWSEQUENTIALID(),
                            WebSiteId UNIQUEIDENTIFIER NOT NULL,
                            ParentId UNIQUEIDENTIFIER NULL,
                            Name NVARCHAR(255) NOT NULL,
                            Html NVARCHAR(MAX) NULL,
                            UrlSegment NVARCHAR(255) NOT NULL,
                            ContentManagerId UNIQUEIDENTIFIER NULL DEFAULT NEWSEQUENTIALID(),
                            ActivateOn DATETIMEOFFSET(7) NULL,
                            DeactivateOn DATETIMEOFFSET(7) NULL,
                            SortOrder INT NOT NULL,
                            ExcludeFromRecommendations BIT NOT NULL,
                            MetaDescription NVARCHAR(MAX) NOT NULL,
                            MetaKeywords NVARCHAR(MAX) NOT NULL,
                            PageTitle NVARCHAR(1024) NOT NULL,
                            OpenGraphTitle NVARCHAR(2048) NOT NULL,
                            OpenGraphUrl NVARCHAR(2048) NOT NULL,
                            OpenGraphImage NVARCHAR(1024) NOT NULL,
                            SmallImagePath NVARCHAR(1024) NOT NULL,
                            SmallImageAssetId UNIQUEIDENTIFIER NULL,
                            LargeImagePath NVARCHAR(1024) NOT NULL,
                            ImageAltText NVARCHAR(1024) NOT NULL,
                            PimCategoryId UNIQUEIDENTIFIER NOT NULL,
                            PimParentId UNIQUEIDENTIFIER NULL,
                            CONSTRAINT PK_CategoryWork PRIMARY KEY (WebSiteId, PimCategoryId)
                        )

                        CREATE TABLE #NewCategoryContent (
                            ContentManagerId UNIQUEIDENTIFIER NOT NULL,
                            Html NVARCHAR(MAX) NOT NULL,
                            Revision INT NOT NULL,
                            LanguageId UNIQUEIDENTIFIER NOT NULL,
                            CONSTRAINT PK_NewCategoryContent PRIMARY KEY (ContentManagerId, LanguageId)
                        )

                        CREATE TABLE #PimCategoryTreeProperties (
                            CategoryTreeId UNIQUEIDENTIFIER NOT NULL,
                            SortOrder INT NOT NULL,
                            PropertyName NVARCHAR(255) NOT NULL,
                            CONSTRAINT PK_PimCategoryTreeProperties PRIMARY KEY (CategoryTreeId, PropertyName)
                        )

                        CREATE TABLE #PimTranslationProperties (
                            ParentTable NVARCHAR(100) NOT NULL,
                            ParentId UNIQUEIDENTIFIER NOT NULL,
                            Name NVARCHAR(50) NOT NULL,
                            LanguageCode NVARCHAR(100) NOT NULL,
                            TranslatedValue NVARCHAR(2048) NULL
                        )

                        CREATE TABLE #PimProperty (
                            Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                            Name NVARCHAR(255) NOT NULL
                        )

                        CREATE TABLE #PimPropertyValue (
                            Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                            PropertyName NVARCHAR(255) NOT NULL,
                            Value NVARCHAR(255) NOT NULL
                        )
                        """,
                };

                // All nine temp tables are created in one batch. In #CategoryWork, Id and
                // ContentManagerId default to NEWSEQUENTIALID(), so a row that matches no existing
                // category keeps a new id, and its key (WebSiteId, PimCategoryId) allows one row
                // per category per website.
                _ = command.ExecuteNonQuery();

                using var bulkCopy = new SqlBulkCopy(connection);
                bulkCopy.DestinationTableName = "#PimCategoryTrees";
                bulkCopy.ColumnMappings.Add("Id", "Id");
                bulkCopy.ColumnMappings.Add("ParentId", "ParentId");
                bulkCopy.ColumnMappings.Add("Name", "Name");
                bulkCopy.ColumnMappings.Add("Description", "Description");
                bulkCopy.ColumnMappings.Add("UrlSegment", "UrlSegment");
                bulkCopy.ColumnMappings.Add("ActivateOn", "ActivateOn");
                bulkCopy.ColumnMappings.Add("DeactivateOn", "DeactivateOn");
                bulkCopy.ColumnMappings.Add("DisplaySequence", "DisplaySequence");
                bulkCopy.ColumnMappings.Add(
                    "ExcludedFromDynamicRecommendations",
                    "ExcludedFromDynamicRecommendations");
                bulkCopy.ColumnMappings.Add("MetaDescription", "MetaDescription");
                bulkCopy.ColumnMappings.Add("MetaKeywords", "MetaKeywords");
                bulkCopy.ColumnMappings.Add("PageTitle", "PageTitle");
                bulkCopy.ColumnMappings.Add("OpenGraphTitle", "OpenGraphTitle");
                bulkCopy.ColumnMappings.Add("OpenGraphUrl", "OpenGraphUrl");
                bulkCopy.ColumnMappings.Add("OpenGraphImageUrl", "OpenGraphImageUrl");
                bulkCopy.ColumnMappings.Add("ImageUrlSmall", "ImageUrlSmall");
                bulkCopy.ColumnMappings.Add("SmallImageAssetId", "SmallImageAssetId");
                bulkCopy.ColumnMappings.Add("ImageUrlLarge", "ImageUrlLarge");
                bulkCopy.ColumnMappings.Add("ImageAltText", "ImageAltText");
                bulkCopy.ColumnMappings.Add("CategoryTaxonomyId", "CategoryTaxonomyId");

                // Column types mirror #PimCategoryTrees. Nullable columns get DBNull.Value below
                // when PIM sends no value, and text columns that are NOT NULL in SQL get
                // string.Empty when PIM sends null.
                using var table = new DataTable();
                table.Columns.AddRange(
                    new DataColumn[]
                    {
                        new("Id", typeof(Guid)),
                        new("ParentId", typeof(Guid))
                        {
                            AllowDBNull = true,
                        },
                        new("Name", typeof(string)),
                        new("Description", typeof(string)),
                        new("UrlSegment", typeof(string)),
                        new("ActivateOn", typeof(DateTimeOffset)),
                        new("DeactivateOn", typeof(DateTimeOffset))
                        {
                            AllowDBNull = true,
                        },
                        new("DisplaySequence", typeof(int)),
                        new("ExcludedFromDynamicRecommendations", typeof(bool)),
                        new("MetaDescription", typeof(string)),
                        new("MetaKeywords", typeof(string)),
                        new("PageTitle", typeof(string)),
                        new("OpenGraphTitle", typeof(string)),
                        new("OpenGraphUrl", typeof(string)),
                        new("OpenGraphImageUrl", typeof(string)),
                        new("ImageUrlSmall", typeof(string)),
                        new("SmallImageAssetId", typeof(Guid))
                        {
                            AllowDBNull = true,
                        },
                        new("ImageUrlLarge", typeof(string)),
                        new("ImageAltText", typeof(string)),
                        new("CategoryTaxonomyId", typeof(Guid)),
                    });

                {
                    // This set gathers category taxonomy ids. They are used
                    // later to fetch taxonomies in groups of 50.
                    var categoryTaxonomyIds = new HashSet<Guid>();
                    // GetPimCategories yields categories in batches. Each batch is written to
                    // #PimCategoryTrees, and the DataTable is cleared before the next batch.
                    foreach (var batch in this.apiService.GetPimCategories(this.integrationConnection, cancellationToken))
                    {
                        foreach (var pimCategoryTree in batch)
                        {
                            var row = table.NewRow();
                            row["Id"] = pimCategoryTree.Id;
                            row["ParentId"] = pimCategoryTree.ParentId ?? (object)DBNull.Value;
                            row["Name"] = pimCategoryTree.Name;
                            row["Description"] = pimCategoryTree.Description ?? string.Empty;
                            row["UrlSegment"] = pimCategoryTree.UrlSegment;
                            row["ActivateOn"] = pimCategoryTree.ActivateOn;
                            row["DeactivateOn"] = pimCategoryTree.DeactivateOn ?? (object)DBNull.Value;
                            row["DisplaySequence"] = pimCategoryTree.DisplaySequence;
                            row["ExcludedFromDynamicRecommendations"] =
                                pimCategoryTree.ExcludedFromDynamicRecommendations;
                            row["MetaDescription"] = pimCategoryTree.MetaDescription ?? string.Empty;
                            row["MetaKeywords"] = pimCategoryTree.MetaKeywords ?? string.Empty;
                            row["PageTitle"] = pimCategoryTree.PageTitle ?? string.Empty;
                            row["OpenGraphTitle"] = pimCategoryTree.OpenGraphTitle ?? string.Empty;
                            row["OpenGraphUrl"] = pimCategoryTree.OpenGraphUrl ?? string.Empty;
                            // The Open Graph image uses the large URL of its asset, and the small
                            // image path uses the medium URL of the small asset. SmallImageAssetId
                            // keeps the small asset's id so that translations of that asset's alt
                            // text can later be matched back to this category.
                            row["OpenGraphImageUrl"] = pimCategoryTree.OpenGraphImage?.UrlLarge ?? string.Empty;
                            row["ImageUrlSmall"] = pimCategoryTree.SmallImageAsset?.UrlMedium ?? string.Empty;
                            row["SmallImageAssetId"] = pimCategoryTree.SmallImageAsset != null ? pimCategoryTree.SmallImageAsset.Id : DBNull.Value;
                            // The large image path is set only when the asset has a non-blank
                            // large URL. For an asset whose IsExternal equals false, _lg in the
                            // URL is replaced, ignoring case, with _org, so .../chair_lg.jpg
                            // becomes .../chair_org.jpg; any other asset keeps the URL as sent.
                            if (pimCategoryTree.LargeImageAsset != null && pimCategoryTree.LargeImageAsset.UrlLarge.IsNotBlank())
                            {
                                row["ImageUrlLarge"] = pimCategoryTree.LargeImageAsset.IsExternal == false
                                                           ? pimCategoryTree.LargeImageAsset.UrlLarge.ReplaceIgnoreCase("_lg", "_org")
                                                           : pimCategoryTree.LargeImageAsset.UrlLarge;
                            }
                            else
                            {
                                row["ImageUrlLarge"] = string.Empty;
                            }

                            // The alt text comes from the small image asset, not from the large
                            // one.
                            row["ImageAltText"] = pimCategoryTree.SmallImageAsset?.AltText ?? string.Empty;
                            // A missing taxonomy is stored as Guid.Empty, the id also added to the
                            // id set in that case; no taxonomy matches it, so the category joins
                            // no website.
                            row["CategoryTaxonomyId"] = pimCategoryTree.CategoryTaxonomy?.Id ?? Guid.Empty;
                            _ = categoryTaxonomyIds.Add(pimCategoryTree.CategoryTaxonomy?.Id ?? Guid.Empty);
                            table.Rows.Add(row);
                        }

                        bulkCopy.WriteToServer(table);
                        table.Rows.Clear();
                    }

                    // Taxonomies are fetched for the collected ids in groups of 50, and each
                    // taxonomy is flattened into one (taxonomy, website) row per website it lists.
                    // #PimCategoryTaxonomies is keyed by that pair.
                    bulkCopy.DestinationTableName = "#PimCategoryTaxonomies";
                    bulkCopy.ColumnMappings.Clear();
                    bulkCopy.ColumnMappings.Add("Id", "Id");
                    bulkCopy.ColumnMappings.Add("WebsiteId", "WebsiteId");

                    using var pimCategoryTaxonomiesTable = new DataTable();
                    pimCategoryTaxonomiesTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("Id", typeof(Guid)),
                            new("WebsiteId", typeof(Guid)),
                        });

                    // Every website id seen on any taxonomy is collected here, so that each
                    // website is fetched once afterwards.
                    var allPimWebsiteIds = new HashSet<Guid>();

                    foreach (var batch in categoryTaxonomyIds.Batch(50))
                    {
                        foreach (var pimCategoryTaxonomies in this.apiService.GetPimCategoryTaxonomies(batch, this.integrationConnection, cancellationToken))
                        {
                            foreach (var pimCategoryTaxonomy in pimCategoryTaxonomies)
                            {
                                foreach (var pimCategoryWebsite in pimCategoryTaxonomy.Websites)
                                {
                                    var row = pimCategoryTaxonomiesTable.NewRow();
                                    row["Id"] = pimCategoryTaxonomy.Id;
                                    row["WebsiteId"] = pimCategoryWebsite.WebsiteId;
                                    pimCategoryTaxonomiesTable.Rows.Add(row);
                                    _ = allPimWebsiteIds.Add(pimCategoryWebsite.WebsiteId);
                                }

                                // Websites beyond those listed inline on the taxonomy come from
                                // extra paged calls for that taxonomy and are added in the same
                                // way.
                                foreach (var pimCategoryWebsites in this.apiService.GetPimTaxonomyWebsites(
                                             pimCategoryTaxonomy,
                                             this.integrationConnection,
                                             cancellationToken))
                                {
                                    foreach (var pimCategoryWebsite in pimCategoryWebsites)
                                    {
                                        var row = pimCategoryTaxonomiesTable.NewRow();
                                        row["Id"] = pimCategoryTaxonomy.Id;
                                        row["WebsiteId"] = pimCategoryWebsite.WebsiteId;
                                        pimCategoryTaxonomiesTable.Rows.Add(row);
                                        _ = allPimWebsiteIds.Add(pimCategoryWebsite.WebsiteId);
                                    }
                                }
                            }

                            // Written once per result batch of the taxonomy call, after the
                            // websites of every taxonomy in that batch have been added.
                            bulkCopy.WriteToServer(pimCategoryTaxonomiesTable);
                            pimCategoryTaxonomiesTable.Rows.Clear();
                        }
                    }

                    // Websites are fetched for the distinct ids gathered above. IscWebsiteId and
                    // Name are used later to find the matching Commerce website.
                    bulkCopy.DestinationTableName = "#PimWebsites";
                    bulkCopy.ColumnMappings.Clear();
                    bulkCopy.ColumnMappings.Add("Id", "Id");
                    bulkCopy.ColumnMappings.Add("IscWebsiteId", "IscWebsiteId");
                    bulkCopy.ColumnMappings.Add("Name", "Name");

                    using var pimWebsitesTable = new DataTable();
                    pimWebsitesTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("Id", typeof(Guid)),
                            new("IscWebsiteId", typeof(Guid)),
                            new("Name", typeof(string)),
                        });

                    foreach (var batch in this.apiService.GetPimWebsites(allPimWebsiteIds, this.integrationConnection, cancellationToken))
                    {
                        foreach (var pimWebsite in batch)
                        {
                            var row = pimWebsitesTable.NewRow();
                            row["Id"] = pimWebsite.Id;
                            row["IscWebsiteId"] = pimWebsite.IscWebsiteId;
                            row["Name"] = pimWebsite.Name;
                            pimWebsitesTable.Rows.Add(row);
                        }

                        bulkCopy.WriteToServer(pimWebsitesTable);
                        pimWebsitesTable.Rows.Clear();
                    }

                    // Category tree properties are stored by property name, which is how the final
                    // merge matches them to Commerce attribute types.
                    bulkCopy.DestinationTableName = "#PimCategoryTreeProperties";
                    bulkCopy.ColumnMappings.Clear();
                    bulkCopy.ColumnMappings.Add("CategoryTreeId", "CategoryTreeId");
                    bulkCopy.ColumnMappings.Add("SortOrder", "SortOrder");
                    bulkCopy.ColumnMappings.Add("PropertyName", "PropertyName");

                    using var pimCategoryTreePropertiesTable = new DataTable();
                    pimCategoryTreePropertiesTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("CategoryTreeId", typeof(Guid)),
                            new("SortOrder", typeof(int)),
                            new("PropertyName", typeof(string)),
                        });

                    foreach (
                        var batch in this.apiService.GetPimCategoryProperties(this.integrationConnection, cancellationToken))
                    {
                        foreach (var pimCategoryProperty in batch)
                        {
                            var row = pimCategoryTreePropertiesTable.NewRow();
                            row["CategoryTreeId"] = pimCategoryProperty.CategoryTreeId;
                            row["SortOrder"] = pimCategoryProperty.SortOrder;
                            row["PropertyName"] = pimCategoryProperty.Property.Name;
                            pimCategoryTreePropertiesTable.Rows.Add(row);
                        }

                        bulkCopy.WriteToServer(pimCategoryTreePropertiesTable);
                        pimCategoryTreePropertiesTable.Rows.Clear();
                    }

                    bulkCopy.DestinationTableName = "#PimTranslationProperties";
                    bulkCopy.ColumnMappings.Clear();
                    bulkCopy.ColumnMappings.Add("ParentTable", "ParentTable");
                    bulkCopy.ColumnMappings.Add("ParentId", "ParentId");
                    bulkCopy.ColumnMappings.Add("Name", "Name");
                    bulkCopy.ColumnMappings.Add("LanguageCode", "LanguageCode");
                    bulkCopy.ColumnMappings.Add("TranslatedValue", "TranslatedValue");

                    using var pimTranslationPropertiesTable = new DataTable();
                    pimTranslationPropertiesTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("ParentTable", typeof(string)),
                            new("ParentId", typeof(Guid)),
                            new("Name", typeof(string)),
                            new("LanguageCode", typeof(string)),
                            new("TranslatedValue", typeof(string))
                            {
                                AllowDBNull = true,
                            },
                        });

                    // Commerce language codes are loaded once. A translation whose code is not
                    // among them is still written, but its code is collected for a single warning
                    // after all batches, and the SQL joins on dbo.Language leave such rows out.
                    var allCachedLanguages = languageRepository.GetCachedLanguages()
                        .Select(lang => lang.LanguageCode).ToHashSet();
                    var unknownLanguages = new HashSet<string>();
                    foreach (
                        var batch in this.apiService.GetPimCategoryTranslationProperties(
                            this.integrationConnection,
                            cancellationToken))
                    {
                        foreach (var pimTranslationProperty in batch)
                        {
                            // Translations with no language, or with a blank language code, are
                            // skipped entirely.
                            if (pimTranslationProperty.Language != null
                                && pimTranslationProperty.Language.LanguageCode.IsNotBlank())
                            {
                                if (!allCachedLanguages.Contains(pimTranslationProperty.Language.LanguageCode)
                                    && !unknownLanguages.Contains(pimTranslationProperty.Language.LanguageCode))
                                {
                                    unknownLanguages.Add(pimTranslationProperty.Language.LanguageCode);
                                }
                                var row = pimTranslationPropertiesTable.NewRow();
                                // Renames PIM parent tables and field names to the Commerce names
                                // the SQL expects. A category tree description becomes category
                                // content and a name becomes shortDescription; any other category
                                // tree field keeps its name as sent. Case is ignored when
                                // matching, so Name and NAME both map to shortDescription.
                                if (pimTranslationProperty.ParentTable.EqualsInsensitive("categorytree"))
                                {
                                    row["ParentTable"] = "category";
                                    row["Name"] = pimTranslationProperty.Name.ToLowerInvariant() switch
                                    {
                                        "description" => "content",
                                        "name" => "shortDescription",
                                        _ => pimTranslationProperty.Name,
                                    };
                                }
                                else if (pimTranslationProperty.ParentTable.EqualsInsensitive("asset")
                                         && pimTranslationProperty.Name.EqualsInsensitive("alttext"))
                                {
                                    // Asset alt text is filed under category while ParentId stays
                                    // the asset id. The final SQL resolves it through
                                    // #CategoryWork.SmallImageAssetId to the category that uses
                                    // the asset as its small image.
                                    row["ParentTable"] = "category";
                                    row["Name"] = "imageAltText";
                                }
                                else if (pimTranslationProperty.ParentTable.EqualsInsensitive("property")
                                         && pimTranslationProperty.Name.EqualsInsensitive("displayname"))
                                {
                                    // Property display names become attribute type labels, and
                                    // property value names become attribute values. Both are later
                                    // matched by name through #PimProperty and #PimPropertyValue.
                                    row["ParentTable"] = "attributeType";
                                    row["Name"] = "label";
                                } else if (pimTranslationProperty.ParentTable.EqualsInsensitive("propertyvalue")
                                 && pimTranslationProperty.Name.EqualsInsensitive("name"))
                                {
                                    row["ParentTable"] = "attributeValue";
                                    row["Name"] = "value";
                                }
                                else
                                {
                                    // Unmapped pairs are copied as sent. The final translation
                                    // merge reads only category, attributeType and attributeValue
                                    // rows, so these rows are loaded but never applied.
                                    row["ParentTable"] = pimTranslationProperty.ParentTable;
                                    row["Name"] = pimTranslationProperty.Name;
                                }

                                row["ParentId"] = pimTranslationProperty.ParentId;
                                row["LanguageCode"] = pimTranslationProperty.Language.LanguageCode;
                                row["TranslatedValue"] = pimTranslationProperty.TranslatedValue != null
                                                             ? pimTranslationProperty.TranslatedValue
                                                             : DBNull.Value;
                                pimTranslationPropertiesTable.Rows.Add(row);
                            }
                        }

                        bulkCopy.WriteToServer(pimTranslationPropertiesTable);
                        pimTranslationPropertiesTable.Rows.Clear();
                    }

                    if (unknownLanguages.Count > 0)
                    {
                        this.jobLogger.Warning(
                            $"Found translated values for the following PIM languages, but could not find matching languages in Commerce.\n{string.Join(",", unknownLanguages)}");
                    }

                    // Attributes fill two tables. #PimProperty gets one row per attribute and is
                    // written once per API batch; #PimPropertyValue gets the attribute's values
                    // and is written per attribute. Each value row carries the attribute name, so
                    // value translations can be matched by name and value.
                    using var pimPropertyTable = new DataTable();
                    pimPropertyTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("Id", typeof(Guid)), new("Name", typeof(string)),
                        });

                    using var propertyValueTable = new DataTable();
                    propertyValueTable.Columns.AddRange(
                        new DataColumn[]
                        {
                            new("Id", typeof(Guid)),
                            new("PropertyName", typeof(string)),
                            new("Value", typeof(string)),
                        });

                    foreach (
                        var batch in
                        this.apiService.GetPimAttributes(this.integrationConnection, cancellationToken))
                    {
                        foreach (var pimAttribute in batch)
                        {
                            var row = pimPropertyTable.NewRow();
                            row["Id"] = pimAttribute.Id;
                            row["Name"] = pimAttribute.Name;
                            pimPropertyTable.Rows.Add(row);

                            // Clears rows left behind when an earlier attribute's paging threw
                            // before its own clear ran, so those rows are not written again under
                            // this attribute.
                            propertyValueTable.Rows.Clear();

                            foreach (var propertyValue in pimAttribute.PropertyValues)
                            {
                                row = propertyValueTable.NewRow();
                                row["Id"] = propertyValue.Id;
                                row["PropertyName"] = pimAttribute.Name;
                                row["Value"] = propertyValue.Value;
                                propertyValueTable.Rows.Add(row);
                            }

                            // The destination is switched back to #PimPropertyValue for every
                            // attribute, because the end of each batch switches it to
                            // #PimProperty.
                            bulkCopy.DestinationTableName = "#PimPropertyValue";
                            bulkCopy.ColumnMappings.Clear();
                            bulkCopy.ColumnMappings.Add("Id", "Id");
                            bulkCopy.ColumnMappings.Add("PropertyName", "PropertyName");
                            bulkCopy.ColumnMappings.Add("Value", "Value");

                            // A failed write of one attribute's inline values is logged as a
                            // warning, and the job goes on with the next attribute. Those values
                            // are then missing from the attribute value translation join.
                            try
                            {
                                bulkCopy.WriteToServer(propertyValueTable);
                            }
                            catch (Exception exception)
                            {
                                this.jobLogger.Warning($"Unable to write the values of attribute {pimAttribute.Name}: {exception.Message}");
                            }

                            propertyValueTable.Rows.Clear();

                            // Extra value pages are fetched per attribute. A failure here is also
                            // logged as a warning and ends only this attribute's paging.
                            try
                            {
                                foreach (
                                    var propertyValueBatch in
                                    this.apiService.GetPimAttributeValues(
                                        pimAttribute,
                                        this.integrationConnection,
                                        cancellationToken))
                                {
                                    foreach (var propertyValue in propertyValueBatch)
                                    {
                                        row = propertyValueTable.NewRow();
                                        row["Id"] = propertyValue.Id;
                                        row["PropertyName"] = pimAttribute.Name;
                                        row["Value"] = propertyValue.Value;
                                        propertyValueTable.Rows.Add(row);
                                    }

                                    // Each extra page of values is written as soon as it arrives,
                                    // so a failure on a later page keeps the pages already
                                    // written.
                                    bulkCopy.WriteToServer(propertyValueTable);
                                    propertyValueTable.Rows.Clear();
                                }
                            }
                            catch (Exception exception)
                            {
                                this.jobLogger.Warning($"Unable to fetch or write the further values of attribute {pimAttribute.Name}: {exception.Message}");
                            }
                        }

                        // Switching to #PimProperty only here, after every attribute in the batch
                        // has written its values, keeps the two destinations apart; the next batch
                        // switches back for each attribute.
                        bulkCopy.DestinationTableName = "#PimProperty";
                        bulkCopy.ColumnMappings.Clear();
                        bulkCopy.ColumnMappings.Add("Id", "Id");
                        bulkCopy.ColumnMappings.Add("Name", "Name");
                        bulkCopy.WriteToServer(pimPropertyTable);
                        pimPropertyTable.Rows.Clear();
                    }
                }
            }

            /// <summary>
            /// Applies the loaded temp tables to Commerce in three commands on the same connection.
            /// The first is a website check that also aligns PIM website names with Commerce names.
            /// The second builds #CategoryWork and reads the content rows that may need new
            /// revisions. The third, run in a transaction, merges categories, content, category
            /// attribute types and translations. New content revisions are worked out in C# between
            /// the second and third commands.
            /// </summary>
            private void SyncPimCategoryWorkTablesWithCommerce(SqlConnection connection, CancellationToken cancellationToken)
            {
                var languageRepository = this.unitOfWork.GetTypedRepository<ILanguageRepository>();
                var personaRepository = this.unitOfWork.GetTypedRepository<IPersonaRepository>();
                // The default language and the default persona decide which content rows hold a
                // category's description and which persona new revisions are stored under.
                var language = languageRepository.GetCachedDefault();
                var defaultPersona = personaRepository.GetCachedDefault();

                // Holds current content rows next to the HTML the sync wants them to have; the
                // rows are grouped below to decide which ones get a new revision.
                using var translationHelperTable = new DataTable();
                translationHelperTable.Columns.AddRange(
                    new DataColumn[]
                    {
                        new("ContentManagerId", typeof(Guid)),
                        new("Html", typeof(string)),
                        new("NewHtml", typeof(string))
                        {
                            AllowDBNull = true,
                        },
                        new("Revision", typeof(int)),
                        new("LanguageId", typeof(Guid)),
                    });

                using var newContentTable = new DataTable();
                newContentTable.Columns.AddRange(
                    new DataColumn[]
                    {
                        new("ContentManagerId", typeof(Guid)),
                        new("Html", typeof(string)),
                        new("Revision", typeof(int)),
                        new("LanguageId", typeof(Guid)),
                    });

                // The SELECT lists PIM websites that match no Commerce website by id or by name,
                // for the warning below. The UPDATE then copies the Commerce name onto PIM
                // websites matched by IscWebsiteId, so the later join on Name also finds websites
                // whose PIM name differs.
                using var setupCommand = new SqlCommand
                {
                    Connection = connection,
                    CommandText =
                        """
                        SELECT Name
                        FROM #PimWebsites pimWebsite
                        WHERE NOT EXISTS (
                            SELECT Id
                            FROM dbo.WebSite website
                            WHERE website.Id = pimWebsite.IscWebsiteId
                                OR website.Name = pimWebsite.Name
                        )

                        UPDATE pimWebsite
                        SET pimWebsite.Name = website.Name
                        FROM #PimWebsites pimWebsite
                        JOIN dbo.WebSite website ON pimWebsite.IscWebsiteId = website.Id
                        """,
                };

                // Scratch table for the website check result; it is cleared of rows and columns as
                // soon as the names are read.
                using var table = new DataTable();
                using (var reader = setupCommand.ExecuteReader())
                {
                    table.Load(reader);
                }

                // Only the first result set, the names of unmatched websites, is loaded; the rows
                // are not needed after the warning.
                var missingWebsites = table.AsEnumerable().Select(row => row.Field<string>("Name")).ToArray();
                table.Rows.Clear();
                table.Columns.Clear();
                if (missingWebsites.Length > 0)
                {
                    this.jobLogger.Warning(
                        $"Found categories for the following PIM websites, but could not find matching websites in Commerce.\n{string.Join(",", missingWebsites)}");
                }

                // Fills #CategoryWork with one row per PIM category and per Commerce website its
                // taxonomy reaches, joined by website name. It then resolves ids: first a Commerce
                // category with the same website and PimCategoryId, then a root with the same
                // name, then, level by level in the loop, a child with the same name under the
                // parent already resolved. For example, with root A matched, the first pass
                // matches its child B, the second matches B's child C, and the third updates
                // nothing and ends. Remaining children take their parent's id as ParentId, matched
                // categories get their PimCategoryId stamped, and rows that share website, parent
                // and URL segment with another PIM category are all deleted.
                setupCommand.CommandText =
                    """
                    INSERT #CategoryWork
                        (WebSiteId,
                        Name,
                        Html,
                        UrlSegment,
                        ActivateOn,
                        DeactivateOn,
                        SortOrder,
                        ExcludeFromRecommendations,
                        MetaDescription,
                        MetaKeywords,
                        PageTitle,
                        OpenGraphTitle,
                        OpenGraphUrl,
                        OpenGraphImage,
                        SmallImagePath,
                        SmallImageAssetId,
                        LargeImagePath,
                        ImageAltText,
                        PimCategoryId,
                        PimParentId)
                    SELECT
                        website.Id,
                        tree.Name,
                        tree.Description,
                        tree.UrlSegment,
                        tree.ActivateOn,
                        tree.DeactivateOn,
                        tree.DisplaySequence,
                        tree.ExcludedFromDynamicRecommendations,
                        tree.MetaDescription,
                        tree.MetaKeywords,
                        tree.PageTitle,
                        tree.OpenGraphTitle,
                        tree.OpenGraphUrl,
                        tree.OpenGraphImageUrl,
                        tree.ImageUrlSmall,
                        tree.SmallImageAssetId,
                        tree.ImageUrlLarge,
                        tree.ImageAltText,
                        tree.Id,
                        tree.ParentId
                    FROM #PimCategoryTrees tree
                    JOIN #PimCategoryTaxonomies taxonomy ON tree.CategoryTaxonomyId = taxonomy.Id
                    JOIN #PimWebsites pimWebsite ON taxonomy.WebsiteId = pimWebsite.Id
                    JOIN dbo.WebSite website ON pimWebsite.Name = website.Name

                    DROP TABLE #PimCategoryTaxonomies
                    DROP TABLE #PimCategoryTrees
                    DROP TABLE #PimWebsites

                    UPDATE work
                    SET work.Id = category.Id
                    FROM #CategoryWork work
                    JOIN dbo.Category category
                        ON work.WebSiteId = category.WebSiteId
                        AND work.PimCategoryId = category.PimCategoryId

                    UPDATE work
                    SET work.Id = category.Id
                    FROM #CategoryWork work
                    JOIN dbo.Category category
                        ON work.WebSiteId = category.WebSiteId
                        AND work.Name = category.Name
                        AND work.PimParentId IS NULL
                        AND category.ParentId IS NULL
                        AND work.Id != category.Id

                    WHILE 1=1
                    BEGIN
                        UPDATE child
                        SET child.Id = category.Id,
                            child.ParentId = parent.Id
                        FROM #CategoryWork child
                        JOIN #CategoryWork parent
                            ON child.PimParentId = parent.PimCategoryId
                            AND child.WebSiteId = parent.WebSiteId
                        JOIN dbo.Category category
                            ON child.WebSiteId = category.WebSiteId
                            AND parent.Id = category.ParentId
                            AND child.Name = category.Name
                            AND child.Id != category.Id
                        WHERE child.ParentId IS NULL

                        IF @@ROWCOUNT = 0
                            BREAK
                    END

                    UPDATE child
                    SET child.ParentId = parent.Id
                    FROM #CategoryWork child
                    JOIN #CategoryWork parent
                        ON child.PimParentId = parent.PimCategoryId
                        AND child.WebSiteId = parent.WebSiteId
                    WHERE child.ParentId IS NULL

                    UPDATE category
                    SET category.PimCategoryId = work.PimCategoryId
                    FROM dbo.Category category
                    JOIN #CategoryWork work ON category.Id = work.Id
                        WHERE category.PimCategoryId IS NULL
                        OR category.PimCategoryId != work.PimCategoryId

                    DELETE work
                    FROM #CategoryWork work
                    JOIN #CategoryWork self
                        ON work.WebSiteId = self.WebSiteId
                        AND work.ParentId = self.ParentId
                        AND work.UrlSegment = self.UrlSegment
                    WHERE work.PimCategoryId <> self.PimCategoryId

                    SELECT
                        content.ContentManagerId,
                        content.Html,
                        NewHtml = work.Html,
                        content.Revision,
                        content.PersonaId,
                        content.LanguageId
                    FROM #CategoryWork work
                    JOIN dbo.Category category ON work.Id = category.Id
                    JOIN dbo.Content content ON category.ContentManagerId = content.ContentManagerId
                    WHERE content.PersonaId = @personaId
                        AND content.LanguageId = @languageId
                        AND content.DeviceType = @deviceType
                    UNION ALL
                    SELECT
                        content.ContentManagerId,
                        content.Html,
                        NewHtml = pim.TranslatedValue,
                        content.Revision,
                        content.PersonaId,
                        LanguageId = lang.Id
                    FROM #PimTranslationProperties pim
                    JOIN dbo.Language lang ON pim.LanguageCode = lang.LanguageCode
                    JOIN dbo.Category category ON pim.ParentId = category.PimCategoryId
                    JOIN dbo.Content content ON category.ContentManagerId = content.ContentManagerId AND lang.Id = content.LanguageId
                    WHERE pim.ParentTable = 'category'
                        AND pim.Name = 'content'
                        AND content.DeviceType = @deviceType
                    """;

                // These parameters stay on setupCommand and are reused by the final command. In
                // the DELETE above, root rows are never compared, because their ParentId is NULL
                // and NULL = NULL is not true under default settings.
                setupCommand.Parameters.AddWithValue("personaId", defaultPersona.Id);
                setupCommand.Parameters.AddWithValue("languageId", language.Id);
                setupCommand.Parameters.AddWithValue("deviceType", DeviceTypeProvider.DeviceType.Desktop.ToString());
                // The first part of the UNION pairs each work category's default-persona,
                // default-language desktop content with the PIM description as NewHtml. The second
                // part pairs desktop content, for any persona, in each language with a matching
                // code with the translated content value.
                using (var contentReader = setupCommand.ExecuteReader())
                {
                    translationHelperTable.Load(contentReader);
                }

                // Keeps one row per content manager and language: the one with the highest
                // revision, with NewHtml HTML-decoded and null turned into empty. Only rows whose
                // decoded HTML differs from the stored HTML are kept, and their revision is raised
                // by one. For example, with revisions 1 to 3 stored, the latest Html <p>Old</p>
                // and NewHtml &lt;p&gt;New&lt;/p&gt;, the decoded value differs, so a row with
                // revision 4 and <p>New</p> is added.
                foreach (
                    var row in translationHelperTable.AsEnumerable()
                        .GroupBy(row => new { ContentManagerId = row.Field<Guid>("ContentManagerId"), LanguageId = row.Field<Guid>("LanguageId") })
                        .Select(group =>
                        {
                            // OrderByDescending is a stable sort, so when two rows share the top
                            // revision, the one the query returned first is kept.
                            var latest = group.OrderByDescending(row => row.Field<int>("Revision")).First();
                            latest["NewHtml"] = latest.IsNull("NewHtml")
                                                    ? string.Empty
                                                    : HttpUtility.HtmlDecode(latest.Field<string>("NewHtml"));
                            return latest;
                        })
                        .Where(row => row.Field<String>("Html") != row.Field<String>("NewHtml"))
                        .Select(row => { row["Revision"] = row.Field<int>("Revision") + 1; return row; }))
                {
                    // Copies only the four columns that #NewCategoryContent needs; the helper rows
                    // also carry the old HTML.
                    var newContentRow = newContentTable.NewRow();
                    newContentRow["ContentManagerId"] = row.Field<Guid>("ContentManagerId");
                    newContentRow["Html"] = row.Field<String>("NewHtml");
                    newContentRow["Revision"] = row.Field<int>("Revision");
                    newContentRow["LanguageId"] = row.Field<Guid>("LanguageId");
                    newContentTable.Rows.Add(newContentRow);
                }

                // The grouping above leaves at most one row per (ContentManagerId, LanguageId),
                // which is the key of #NewCategoryContent.
                using var copy = new SqlBulkCopy(connection);
                copy.DestinationTableName = "#NewCategoryContent";
                copy.ColumnMappings.Add("ContentManagerId", "ContentManagerId");
                copy.ColumnMappings.Add("Html", "Html");
                copy.ColumnMappings.Add("Revision", "Revision");
                copy.ColumnMappings.Add("LanguageId", "LanguageId");

                copy.WriteToServer(newContentTable);

                // Final command. It indexes the translations, then MERGEs #CategoryWork into
                // dbo.Category on website and PimCategoryId: it updates fields (ShortDescription
                // takes the name), inserts new rows with the work row's Id and ContentManagerId,
                // and sets DeactivateOn to now on every dbo.Category row that has no work row. It
                // then adds any missing ContentManager rows and inserts the new revisions from
                // #NewCategoryContent under the default persona. Finally it inserts a revision 1
                // default-language description for categories with no content at all, and a
                // revision 1 translated description for each language that still lacks
                // default-persona desktop content.
                setupCommand.CommandText =
                    """
                    CREATE NONCLUSTERED INDEX IX_PimTranslationProperties_Cover ON #PimTranslationProperties
                    (ParentTable, ParentId, Name, LanguageCode)

                    MERGE dbo.Category AS target
                    USING
                    (SELECT
                        Id,
                        WebSiteId,
                        ParentId,
                        Name,
                        UrlSegment,
                        ContentManagerId,
                        ActivateOn,
                        DeactivateOn,
                        SortOrder,
                        ExcludeFromRecommendations,
                        MetaDescription,
                        MetaKeywords,
                        PageTitle,
                        OpenGraphTitle,
                        OpenGraphUrl,
                        OpenGraphImage,
                        SmallImagePath,
                        LargeImagePath,
                        ImageAltText,
                        PimCategoryId
                    FROM #CategoryWork) AS source
                        (Id,
                        WebSiteId,
                        ParentId,
                        Name,
                        UrlSegment,
                        ContentManagerId,
                        ActivateOn,
                        DeactivateOn,
                        SortOrder,
                        ExcludeFromRecommendations,
                        MetaDescription,
                        MetaKeywords,
                        PageTitle,
                        OpenGraphTitle,
                        OpenGraphUrl,
                        OpenGraphImage,
                        SmallImagePath,
                        LargeImagePath,
                        ImageAltText,
                        PimCategoryId)
                    ON (target.WebSiteId = source.WebSiteId AND target.PimCategoryId = source.PimCategoryId)
                    WHEN MATCHED THEN
                        UPDATE
                        SET target.Name = source.Name,
                            target.ShortDescription = source.Name,
                            target.ParentId = source.ParentId,
                            target.UrlSegment = source.UrlSegment,
                            target.ActivateOn = source.ActivateOn,
                            target.DeactivateOn = source.DeactivateOn,
                            target.SortOrder = source.SortOrder,
                            target.ExcludeFromRecommendations = source.ExcludeFromRecommendations,
                            target.MetaDescription = source.MetaDescription,
                            target.MetaKeywords = source.MetaKeywords,
                            target.PageTitle = source.PageTitle,
                            target.OpenGraphTitle = source.OpenGraphTitle,
                            target.OpenGraphUrl = source.OpenGraphUrl,
                            target.OpenGraphImage = source.OpenGraphImage,
                            target.SmallImagePath = source.SmallImagePath,
                            target.LargeImagePath = source.LargeImagePath,
                            target.ImageAltText = source.ImageAltText,
                            target.ModifiedOn = @now,
                            target.ModifiedBy = 'Pim Refresh'
                    WHEN NOT MATCHED THEN
                        INSERT
                            (Id, WebSiteId, ParentId, Name, ShortDescription, UrlSegment, ContentManagerId, ActivateOn, DeactivateOn, SortOrder, ExcludeFromRecommendations, MetaDescription, MetaKeywords, PageTitle, OpenGraphTitle, OpenGraphUrl, OpenGraphImage, SmallImagePath, LargeImagePath, ImageAltText, PimCategoryId, CreatedBy, ModifiedOn, ModifiedBy)
                        VALUES
                            (source.Id,
                            source.WebSiteId,
                            source.ParentId,
                            source.Name,
                            source.Name,
                            source.UrlSegment,
                            source.ContentManagerId,
                            source.ActivateOn,
                            source.DeactivateOn,
                            source.SortOrder,
                            source.ExcludeFromRecommendations,
                            source.MetaDescription,
                            source.MetaKeywords,
                            source.PageTitle,
                            source.OpenGraphTitle,
                            source.OpenGraphUrl,
                            source.OpenGraphImage,
                            source.SmallImagePath,
                            source.LargeImagePath,
                            source.ImageAltText,
                            source.PimCategoryId,
                            'Pim Refresh',
                            @now,
                            'Pim Refresh')
                    WHEN NOT MATCHED BY SOURCE THEN
                        UPDATE
                        SET target.DeactivateOn = @now,
                            target.ModifiedOn = @now,
                            target.ModifiedBy = 'Pim Refresh';

                    INSERT dbo.ContentManager
                        (Id, Name, CreatedBy, ModifiedOn, ModifiedBy)
                    SELECT
                        category.ContentManagerId,
                        'Category',
                        'Pim Refresh',
                        @now,
                        'Pim Refresh'
                    FROM #CategoryWork work
                    JOIN dbo.Category category ON work.Id = category.Id
                    WHERE NOT EXISTS (
                        SELECT contentManager.Id
                        FROM dbo.ContentManager contentManager
                        WHERE contentManager.Id = category.ContentManagerId
                    )

                    INSERT dbo.Content
                        (ContentManagerId, Name, Html, Revision, PersonaId, LanguageId, DeviceType, PublishToProductionOn, SubmittedForApprovalOn, ApprovedOn, CreatedByAdminUserProfileId, ApprovedByAdminUserProfileId, CreatedBy, ModifiedOn, ModifiedBy)
                    SELECT
                        ContentManagerId,
                        'New Revision',
                        COALESCE(Html,''),
                        Revision,
                        @personaId,
                        LanguageId,
                        @deviceType,
                        @now,
                        @now,
                        @now,
                        @currentAdminUserId,
                        @currentAdminUserId,
                        'Pim Refresh',
                        @now,
                        'Pim Refresh'
                    FROM #NewCategoryContent

                    DROP TABLE #NewCategoryContent

                    INSERT dbo.Content
                        (ContentManagerId, Name, Html, Revision, PersonaId, LanguageId, DeviceType, PublishToProductionOn, SubmittedForApprovalOn, ApprovedOn, CreatedByAdminUserProfileId, ApprovedByAdminUserProfileId, CreatedBy, ModifiedOn, ModifiedBy)
                    SELECT
                        category.ContentManagerId,
                        'New Revision',
                        COALESCE(work.Html,''),
                        1,
                        @personaId,
                        @languageId,
                        @deviceType,
                        @now,
                        @now,
                        @now,
                        @currentAdminUserId,
                        @currentAdminUserId,
                        'Pim Refresh',
                        @now,
                        'Pim Refresh'
                    FROM #CategoryWork work
                    JOIN dbo.Category category ON work.Id = category.Id
                    WHERE ISNULL(work.Html, '') <> ''
                    AND NOT EXISTS (
                        SELECT content.Id
                        FROM dbo.Content content
                        WHERE content.ContentManagerId = category.ContentManagerId
                    )

                    INSERT dbo.Content
                        (ContentManagerId, Name, Html, Revision, PersonaId, LanguageId, DeviceType, PublishToProductionOn, SubmittedForApprovalOn, ApprovedOn, CreatedByAdminUserProfileId, ApprovedByAdminUserProfileId, CreatedBy, ModifiedOn, ModifiedBy)
                    SELECT
                        category.ContentManagerId,
                        'New Revision',
                        COALESCE(pim.TranslatedValue,''),
                        1,
                        @personaId,
                        lang.Id,
                        @deviceType,
                        @now,
                        @now,
                        @now,
                        @currentAdminUserId,
                        @currentAdminUserId,
                        'Pim Refresh',
                        @now,
                        'Pim Refresh'
                    FROM #PimTranslationProperties pim
                    JOIN dbo.Language lang ON pim.LanguageCode = lang.LanguageCode
                    JOIN dbo.Category category ON pim.ParentId = category.PimCategoryId
                    WHERE pim.ParentTable = 'category'
                        AND pim.Name = 'content'
                        AND NOT EXISTS (
                            SELECT 1
                            FROM dbo.Content content
                            WHERE content.ContentManagerId = category.ContentManagerId
                                AND content.PersonaId = @personaId
                                AND content.LanguageId = lang.Id
                                AND content.DeviceType = @deviceType
                        )

                    MERGE dbo.CategoryAttributeType AS target
                    USING
                    (SELECT
                        CategoryId = category.Id,
                        AttributeTypeId = attributes.Id,
                        properties.SortOrder
                    FROM #PimCategoryTreeProperties properties
                    JOIN dbo.Category category ON properties.CategoryTreeId = category.PimCategoryId
                    JOIN dbo.AttributeType attributes ON properties.PropertyName = attributes.Name) AS source
                        (CategoryId,
                        AttributeTypeId,
                        SortOrder)
                    ON (target.CategoryId = source.CategoryId AND target.AttributeTypeId = source.AttributeTypeId)
                    WHEN MATCHED THEN
                        UPDATE
                        SET target.IsActive = 1,
                            target.SortOrder = source.SortOrder,
                            target.ModifiedOn = @now,
                            target.ModifiedBy = 'Pim Refresh'
                    WHEN NOT MATCHED THEN
                        INSERT
                            (CategoryId, AttributeTypeId, SortOrder, CreatedBy, ModifiedOn, ModifiedBy)
                        VALUES
                            (source.CategoryId, source.AttributeTypeId, source.SortOrder, 'Pim Refresh', @now, 'Pim Refresh')
                    WHEN NOT MATCHED BY SOURCE THEN
                        UPDATE
                        SET target.IsActive = 0,
                            target.ModifiedOn = @now,
                            target.ModifiedBy = 'Pim Refresh';

                    ;WITH TranslationsByLanguageId AS (
                        SELECT
                            LanguageId = lang.Id,
                            pim.ParentTable,
                            pim.ParentId,
                            pim.Name,
                            pim.TranslatedValue
                        FROM #PimTranslationProperties pim
                        JOIN dbo.Language lang ON pim.LanguageCode = lang.LanguageCode
                    ), Translations AS (
                        SELECT
                            translations.LanguageId,
                            translations.ParentTable,
                            ParentId = category.Id,
                            translations.Name,
                            translations.TranslatedValue
                        FROM TranslationsByLanguageId translations
                        JOIN dbo.Category category ON translations.ParentId = category.PimCategoryId
                            WHERE translations.ParentTable = 'category'
                            AND translations.Name <> 'content'
                        UNION ALL
                        SELECT
                            translations.LanguageId,
                            translations.ParentTable,
                            ParentId = work.Id,
                            translations.Name,
                            translations.TranslatedValue
                        FROM TranslationsByLanguageId translations
                        JOIN #CategoryWork work ON translations.ParentId = work.SmallImageAssetId
                            WHERE translations.ParentTable = 'category'
                            AND translations.Name = 'imageAltText'
                        UNION ALL
                        SELECT
                            translations.LanguageId,
                            translations.ParentTable,
                            ParentId = attributeType.Id,
                            translations.Name,
                            translations.TranslatedValue
                        FROM TranslationsByLanguageId translations
                        JOIN #PimProperty property ON translations.ParentId = property.Id
                        JOIN dbo.AttributeType attributeType ON property.Name = attributeType.Name
                            WHERE translations.ParentTable = 'attributeType'
                        UNION ALL
                        SELECT
                            translations.LanguageId,
                            translations.ParentTable,
                            ParentId = attributeValue.Id,
                            translations.Name,
                            translations.TranslatedValue
                        FROM TranslationsByLanguageId translations
                        JOIN #PimPropertyValue propertyValue ON translations.ParentId = propertyValue.Id
                        JOIN dbo.AttributeType attributeType ON propertyValue.PropertyName = attributeType.Name
                        JOIN dbo.AttributeValue attributeValue
                            ON attributeType.Id = attributeValue.AttributeTypeId
                            AND propertyValue.Value = attributeValue.Value
                            WHERE translations.ParentTable = 'attributeValue'
                    ), FilteredTranslationProperty AS (
                        SELECT
                            ParentTable,
                            ParentId,
                            Name,
                            TranslatedValue,
                            LanguageId,
                            CreatedBy,
                            ModifiedOn,
                            ModifiedBy
                        FROM dbo.TranslationProperty
                        WHERE ParentTable IN ('category', 'attributeType', 'attributeValue')
                    )
                    MERGE FilteredTranslationProperty AS target
                    USING
                    (SELECT
                        LanguageId,
                        ParentTable,
                        ParentId,
                        Name,
                        TranslatedValue
                    FROM Translations) AS source
                        (LanguageId,
                        ParentTable,
                        ParentId,
                        Name,
                        TranslatedValue)
                    ON (target.LanguageId = source.LanguageId AND target.ParentTable = source.ParentTable AND target.ParentId = source.ParentId AND target.Name = source.Name)
                    WHEN MATCHED THEN
                        UPDATE
                        SET target.TranslatedValue = source.TranslatedValue,
                            target.ModifiedOn = @now,
                            target.ModifiedBy = 'Pim Refresh'
                    WHEN NOT MATCHED THEN
                        INSERT
                        (ParentTable, ParentId, Name, TranslatedValue, LanguageId, CreatedBy, ModifiedOn, ModifiedBy)
                        VALUES
                        (source.ParentTable, source.ParentId, source.Name, source.TranslatedValue, source.LanguageId, 'Pim Refresh', @now, 'Pim Refresh')
                    WHEN NOT MATCHED BY SOURCE THEN
                        DELETE;
                    """;

                // Only this command runs inside the transaction; the temp table work and the
                // PimCategoryId stamping on dbo.Category from the previous command have already
                // been applied.
                using var transaction = connection.BeginTransaction();
                setupCommand.Transaction = transaction;

                // After the content inserts, the command MERGEs category attribute types from the
                // tree properties, matched by PimCategoryId and attribute type name. It
                // reactivates matches, inserts new pairs and sets IsActive to 0 on every other
                // dbo.CategoryAttributeType row.
                setupCommand.Parameters.AddWithValue("now", DateTimeProvider.Current.Now);
                // The 1000-second timeout applies to this command only; the earlier commands ran
                // with the default timeout.
                setupCommand.CommandTimeout = 1000;

                // New revisions are stored with no admin user id. The translation MERGE targets a
                // CTE limited to the category, attributeType and attributeValue parent tables, so
                // its DELETE of rows absent from the source leaves other parent tables alone. The
                // source holds category fields other than content, asset alt text mapped to
                // categories by small image asset id, and attribute type and value translations
                // matched by name and value.
                setupCommand.Parameters.AddWithValue("currentAdminUserId", DBNull.Value);
                _ = setupCommand.ExecuteNonQuery();

                // Commit applies all the merges and inserts together; if the command throws, the
                // transaction is disposed without a commit and its work is rolled back.
                transaction.Commit();
            }

            /// <summary>
            /// Converts a PIM JSON string to a dataset by deserializing it.
            /// </summary>
            /// <param name="jsonApiResult">The JSON returned by the PIM API.</param>
            /// <returns>Ingested api response.</returns>
            internal static DataSet GetDataSetFromJsonResult(string jsonApiResult)
            {
                try
                {
                    // Don't set to true, attributes like CreateDateTime will cast to datetime format, but the rest
                    // of the framework expects the dateformat NOT to parse.
                    var serializerSettings = new JsonSerializerSettings {DateParseHandling = DateParseHandling.None};
                    // The response is a JSON object whose value property holds a second JSON
                    // string, and that inner string is what becomes the DataSet. Any failure,
                    // including a missing or non-string value, is rethrown as
                    // InvalidOperationException carrying the raw response; the caught exception is
                    // dropped.
                    return JsonConvert.DeserializeObject<DataSet>(
                        (string)JsonConvert.DeserializeObject<dynamic>(jsonApiResult, serializerSettings).value,
                        serializerSettings)!;
                }
                catch
                {
                    throw new InvalidOperationException($"Error deserializing json result value to dataset. Result: {jsonApiResult}");
                }
            }
        }
    }
}
