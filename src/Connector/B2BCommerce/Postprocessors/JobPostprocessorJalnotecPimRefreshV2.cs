/*
 * Runs a PIM refresh job that pulls entities awaiting publishing from the PIM OData API, turns
 * each JSON result into a DataSet and hands typed records to sync handlers. ExecuteAsync reads the
 * job parameters once and gets a single unit of work that every sync context shares. When the
 * status is APPROVED, it syncs property audits, category tree audits and category tree property
 * audits with one request each; otherwise it hands category tree syncing to OldRefreshJob.
 * Products are synced last in both cases, in a loop that repeats until a response holds no product
 * rows, and each approved batch is published back to the API.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors
{
    using System;
    using System.Data;
    using System.Threading;
    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Core.Interfaces.Data;
    using Jalnotec.Core.Interfaces.Dependency;
    using Jalnotec.Core.SystemSetting.Groups.Integration;
    using Jalnotec.Integration.Attributes;
    using Jalnotec.Integration.Enums;
    using Jalnotec.Integration.WebService.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreeAuditSync;
    using Jalnotec.Pim.Connector.B2BCommerce.CategoryTreePropertyAuditSync;
    using Jalnotec.Pim.Connector.B2BCommerce.Factories;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
    using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
    using Jalnotec.Pim.Connector.B2BCommerce.Handlers;
    using Jalnotec.Pim.Connector.B2BCommerce.Helpers;
    using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
    using Jalnotec.Pim.Connector.B2BCommerce.ProductSync;
    using Jalnotec.Pim.Connector.B2BCommerce.PropertyAuditSync;
    using Jalnotec.Plugins.Caching.EntityCacheRunners;

    [DependencyName("JalnotecPimRefreshV2")]
    [IntegrationConnector(IntegrationConnectorType = IntegrationConnectorType.JalnotecPim)]
    internal partial class JobPostprocessorJalnotecPimRefreshV2 : JobPostprocessorJalnotecPimBase
    {
        /// <summary>
        /// Compared case-insensitively with the job's status parameter; it picks the branch in
        /// ExecuteAsync and decides whether ProductSync publishes batches or advances its page
        /// offset.
        /// </summary>
        private const string ApprovedStatus = "APPROVED";
        /// <summary>
        /// Relative OData paths passed to the API service: the Get paths fetch entities awaiting
        /// publishing, and the Publish paths receive POST bodies.
        /// </summary>
        private const string GetProductsForPublishingApiPath = "odata/products/getproductsforpublishing";
        private const string GetCategoryTreeAuditsForPublishingApiPath = "odata/CategoryTreeAudits/GetApprovedCategoryTreesForPublishing";
        private const string GetCategoryTreePropertyAuditsForPublishingApiPath = "odata/CategoryTreePropertyAudits/GetApprovedCategoryTreePropertiesForPublishing";
        private const string PublishProductsApiPath = "odata/products/publishproducts/";
        private const string PublishPropertyAuditsApiPath = "odata/propertyaudits/publish";
        private const string PublishCategoryTreeAuditsApiPath = "odata/categorytreeaudits/publish";
        private const string PublishCategoryTreePropertyAuditsApiPath = "odata/categorytreepropertyaudits/publish";
        /// <summary>
        /// Name of the DataSet table that holds product rows; the response must contain it, because
        /// DataSet.Tables returns null for an unknown name and reading Rows would then throw.
        /// </summary>
        private const string Product = "Product";
        /// <summary>
        /// Builds one typed sync context per sync run from the shared unit of work, settings,
        /// entity definitions, cache helper and logger.
        /// </summary>
        private readonly DataContextFactory contextFactory = new DataContextFactory();
        private readonly IJalnotecPimRefreshParameterProvider jalnotecPimRefreshParameterProvider;
        private readonly IUnitOfWorkFactory unitOfWorkFactory;
        private readonly IntegrationConnectorSettings integrationConnectorSettings;
        private readonly IEntityDefinitionProvider entityDefinitionProvider;
        private readonly IEntityCacheRunnerHelper entityCacheRunnerHelper;
        private readonly IJalnotecPimRefreshService jalnotecPimRefreshService;
        private readonly IDataAccess pimDbDataAccess;
        /// <summary>
        /// Handed on, together with pimDbDataAccess, to OldRefreshJob on the non-approved branch.
        /// </summary>
        private readonly HttpConnectionHandler connectionHandler;
        /// <summary>
        /// Turns a DataSet into typed sync records; this one instance is reused by every sync in
        /// the job.
        /// </summary>
        private readonly DataConverter dataConverter = new DataConverter();

        /// <summary>
        /// Passes the unit of work factory, API service, settings and database init runner to the
        /// base class, which exposes the API service, job, logger and connection used below; the
        /// remaining dependencies are kept in fields.
        /// </summary>
        public JobPostprocessorJalnotecPimRefreshV2(
            IUnitOfWorkFactory unitOfWorkFactory,
            IJalnotecPimApiService jalnotecPimApiService,
            IJalnotecPimRefreshParameterProvider jalnotecPimRefreshParameterProvider,
            IntegrationConnectorSettings integrationConnectorSettings,
            IEntityDefinitionProvider entityDefinitionProvider,
            IEntityCacheRunnerHelper entityCacheRunnerHelper,
            IJalnotecPimRefreshService jalnotecPimRefreshService,
            IDataAccess pimDbDataAccess,
            HttpConnectionHandler httpConnectionHandler,
            DatabaseInitRunner databaseInitRunner)
            : base(unitOfWorkFactory, jalnotecPimApiService, integrationConnectorSettings, databaseInitRunner)
        {
            this.unitOfWorkFactory = unitOfWorkFactory;
            this.jalnotecPimRefreshParameterProvider = jalnotecPimRefreshParameterProvider;
            this.integrationConnectorSettings = integrationConnectorSettings;
            this.entityDefinitionProvider = entityDefinitionProvider;
            this.entityCacheRunnerHelper = entityCacheRunnerHelper;
            this.jalnotecPimRefreshService = jalnotecPimRefreshService;
            this.pimDbDataAccess = pimDbDataAccess;
            this.connectionHandler = httpConnectionHandler;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var page = 0;
            // Parameters are read once per run; page starts at 0 and is passed by value, so each
            // sync method keeps its own offset.
            var parameters = this.jalnotecPimRefreshParameterProvider.GetParameters(this.IntegrationJob, cancellationToken);
            var pageSize = parameters.PageSize;
            var environment = parameters.Environment;
            var productPublishStatus = parameters.Status;
            var earliestPublishedDate = parameters.EarliestPublishedDate;

            // A single unit of work is created here and given to every context, so all syncs in
            // the run go through it.
            IUnitOfWork unitOfWork = this.unitOfWorkFactory.GetUnitOfWork();

            // Cancellation is swallowed only when this job's token was cancelled; any other
            // OperationCanceledException, and every other exception, reaches the caller.
            try
            {
                // If product publish status is anything other than approved,
                // then this is performing a refresh (full) operation 
                // instead of "Get Updates" operation
                if (productPublishStatus.Equals(ApprovedStatus, StringComparison.OrdinalIgnoreCase))
                {
                    this.PropertyAuditSync(unitOfWork, page, pageSize, environment, productPublishStatus, earliestPublishedDate, cancellationToken);
                    this.CategoryTreeAuditSync(unitOfWork, page, pageSize, environment, cancellationToken);
                    this.CategoryTreePropertyAuditSync(unitOfWork, page, pageSize, environment, cancellationToken);
                }
                else
                {
                    new JobPostprocessorJalnotecPimDataSyncBase.OldRefreshJob(unitOfWork, this.JalnotecPimApiService, this.JobLogger, this.jalnotecPimRefreshService, this.JalnotecPimIntegrationConnection, this.pimDbDataAccess, this.connectionHandler)
                        .SyncCategoryTreesForRefresh(cancellationToken);
                }

                // Runs after either branch, so products are always synced after the category data
                // in both refresh and update runs.
                this.ProductSync(unitOfWork, page, pageSize, environment, productPublishStatus, earliestPublishedDate, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }

            // All work is done synchronously, so a completed task is returned once the syncs
            // finish or cancellation is observed.
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Fetches products in batches until a response has no Product rows. Each batch is
        /// converted to records and synced by the handler. For APPROVED, it then posts a publish
        /// request built from the same DataSet and leaves page unchanged. For any other status, it
        /// advances page by pageSize instead, so page acts as a record offset: with pageSize 100,
        /// the requests use 0, 100, 200 and so on.
        /// </summary>
        private void ProductSync(
            IUnitOfWork unitOfWork,
            int page,
            int pageSize,
            string environment,
            string status,
            string earliestPublishedDate,
            CancellationToken cancellationToken)
        {
            this.JobLogger.Debug("ProductSync Started.");

            var productSyncHandler = new ProductSyncHandler();

            var context = this.contextFactory.Create<ProductSyncContext>(unitOfWork, this.entityDefinitionProvider, this.integrationConnectorSettings, this.entityCacheRunnerHelper, this.JobLogger);

            // Initial api request
            var json = this.JalnotecPimApiService.DoGetEntitiesForPublishingRequest(this.JalnotecPimIntegrationConnection, GetProductsForPublishingApiPath, environment, status, earliestPublishedDate, pageSize, page);
            
            // Seeds the loop condition: if the first response has zero Product rows, the loop body
            // never runs.
            this.GetProductDataSetAndSetCounts(json, context);

            while (context.CurrentCount > 0)
            {
                // Checked once per batch before any processing, so a batch that has started is
                // synced and published before cancellation takes effect.
                cancellationToken.ThrowIfCancellationRequested();

                // TotalCount is set equal to CurrentCount for every batch, so this logs 1 to N for
                // a batch of N rows; for example, a 50-row batch logs 1 to 50.
                this.JobLogger.Info(string.Format("Processing products {0} to {1}", context.TotalCount - context.CurrentCount + 1, context.TotalCount));

                var productSyncRecords = this.dataConverter.ConvertDataSet<ProductSyncRecord>(context.DataSet, context);
                
                productSyncHandler.HandleSync(productSyncRecords, context);

                if (status.Equals(ApprovedStatus, StringComparison.OrdinalIgnoreCase))
                {
                    this.JobLogger.Info(string.Format("Publishing products {0} to {1}", context.TotalCount - context.CurrentCount + 1, context.TotalCount));
                    // The publish body comes from the DataSet of the batch just synced, so
                    // publishing happens only after HandleSync returns without throwing.
                    this.JalnotecPimApiService.DoPostRequest(this.JalnotecPimIntegrationConnection, PublishProductsApiPath, JalnotecPimPublishRequestFactory.GetPublishProductsRequest(context.DataSet));
                }
                else
                {
                    // Only non-approved runs move the offset; the approved branch asks for the
                    // same page again after publishing.
                    page += pageSize;
                }
                
                // NOTE: Need to call this again since we need to get data from the next page
                json = this.JalnotecPimApiService.DoGetEntitiesForPublishingRequest(this.JalnotecPimIntegrationConnection, GetProductsForPublishingApiPath, environment, status, earliestPublishedDate, pageSize, page);
                // Overwrites the DataSet and both counts in the shared context, and the while
                // condition reads them next.
                this.GetProductDataSetAndSetCounts(json, context);
            }
        }

        /// <summary>
        /// Replaces the context's DataSet and sets both CurrentCount and TotalCount to the Product
        /// row count of this response.
        /// </summary>
        private void GetProductDataSetAndSetCounts(string json, ProductSyncContext context)
        {
            context.DataSet = this.GetDataSetFromJsonResult(json);
            context.CurrentCount = context.DataSet.Tables[Product].Rows.Count;
            context.TotalCount = context.CurrentCount;
        }

        /// <summary>
        /// Makes a single request at the given page with no loop, so only that one page of category
        /// tree property audits is converted and synced.
        /// </summary>
        private void CategoryTreePropertyAuditSync(
            IUnitOfWork unitOfWork,
            int page,
            int pageSize,
            string environment,
            CancellationToken cancellationToken)
        {
            var categoryTreePropertyAuditSyncHandler = new CategoryTreePropertyAuditSyncHandler();

            var context = this.contextFactory.Create<CategoryTreePropertyAuditSyncContext>(unitOfWork, this.entityDefinitionProvider, this.integrationConnectorSettings, this.entityCacheRunnerHelper, this.JobLogger);

            this.JobLogger.Debug("CategoryTreePropertyAuditSync Started.");
            var json = this.JalnotecPimApiService.DoGetEntitiesForPublishingRequest(this.JalnotecPimIntegrationConnection, GetCategoryTreePropertyAuditsForPublishingApiPath, environment, pageSize, page);
            var dataSet = this.GetDataSetFromJsonResult(json);
            var categoryTreePropertyAuditSyncRecords = this.dataConverter.ConvertDataSet<CategoryTreePropertyAuditSyncRecord>(dataSet, context);
            categoryTreePropertyAuditSyncHandler.HandleSync(categoryTreePropertyAuditSyncRecords, context);
        }
        
        /// <summary>
        /// Follows the same single-request pattern as CategoryTreePropertyAuditSync, but for
        /// category tree audits; ExecuteAsync runs this one first.
        /// </summary>
        private void CategoryTreeAuditSync(
            IUnitOfWork unitOfWork,
            int page,
            int pageSize,
            string environment,
            CancellationToken cancellationToken)
        {
            var categoryTreeAuditSyncHandler = new CategoryTreeAuditSyncHandler();

            var context = this.contextFactory.Create<CategoryTreeAuditSyncContext>(unitOfWork, this.entityDefinitionProvider, this.integrationConnectorSettings, this.entityCacheRunnerHelper, this.JobLogger);

            this.JobLogger.Debug("CategoryTreeAuditSync Started.");
            var json = this.JalnotecPimApiService.DoGetEntitiesForPublishingRequest(this.JalnotecPimIntegrationConnection, GetCategoryTreeAuditsForPublishingApiPath, environment, pageSize, page);
            var dataSet = this.GetDataSetFromJsonResult(json);
            var categoryTreeAuditSyncRecords = this.dataConverter.ConvertDataSet<CategoryTreeAuditSyncRecord>(dataSet, context);
            categoryTreeAuditSyncHandler.HandleSync(categoryTreeAuditSyncRecords, context);
        }

        /// <summary>
        /// Uses the API service's dedicated approved-properties call instead of a path constant,
        /// passes the cancellation token to it, and syncs one page of property audits.
        /// </summary>
        private void PropertyAuditSync(
            IUnitOfWork unitOfWork,
            int page,
            int pageSize,
            string environment,
            string status,
            string earliestPublishedDate,
            CancellationToken cancellationToken)
        {
            var propertyAuditSyncHandler = new PropertyAuditSyncHandler();
            var context = this.contextFactory.Create<PropertyAuditSyncContext>(unitOfWork, this.entityDefinitionProvider, this.integrationConnectorSettings, this.entityCacheRunnerHelper, this.JobLogger);
            this.JobLogger.Debug("PropertyAuditSync Started.");

            var json = this.JalnotecPimApiService.DoGetApprovedPropertiesForPublishing(this.JalnotecPimIntegrationConnection, environment, pageSize, page, cancellationToken);
            var dataSet = this.GetDataSetFromJsonResult(json);
            var productPropertyAuditSyncRecords = this.dataConverter.ConvertDataSet<PropertyAuditSyncRecord>(dataSet, context);
            propertyAuditSyncHandler.HandleSync(productPropertyAuditSyncRecords, context);
        }

        /// <summary>
        /// Decodes the response in two passes. The outer JSON is read as dynamic and its value
        /// member is cast to string, then that string is parsed as a DataSet whose tables are keyed
        /// by name, with rows as arrays of objects. The value member must therefore be a JSON
        /// string, not an object or array.
        /// </summary>
        private DataSet GetDataSetFromJsonResult(string jsonApiResult)
        {
            try
            {
                // DateParseHandling.None, used in both passes, keeps date-like text as strings
                // instead of turning it into DateTime values.
                var settings = new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
                return Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>((string)Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonApiResult, settings).value, settings);
            }
            catch
            {
                // Any failure in either pass, including null input or a missing value member,
                // surfaces as this exception, which carries the full raw response text.
                throw new Exception("Error deserializing json result value to dataset. Result: " + jsonApiResult);
            }
        }
    }
}
