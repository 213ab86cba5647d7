/*
 * Sends the ERP numbers queued in the ProductTransfer table to the PIM establish-products endpoint
 * in batches of 100. For each batch, the postprocessor pipeline turns the ERP numbers into PIM
 * products and the request is posted. The response is parsed as a map from ERP number to status.
 * Numbers reported "Added" are removed from the queue and the status counts are added to the job
 * totals. A batch whose population fails, or whose request returns null, leaves its rows queued so
 * a later run picks them up again.
 */
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Services;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Integration.Attributes;
using Jalnotec.Integration.Enums;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Data;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;
using Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines;
using Jalnotec.Public.Integration.Plugins.Postprocessor.Pipelines.Parameters;

using Microsoft.Data.SqlClient;

using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Postprocessors;

[DependencyName("JalnotecPimEstablishProducts")]
[IntegrationConnector(IntegrationConnectorType = IntegrationConnectorType.PostProcessor)]
internal class JobPostprocessorJalnotecPimEstablishProducts : JobPostprocessorJalnotecPimBase
{
    /// <summary>
    /// The status strings are matched case-insensitively against the response values; statuses
    /// other than these three are neither counted nor deleted.
    /// </summary>
    private const string Added = "Added";
    private const string Skipped = "Skipped";
    private const string Error = "Error";

    private readonly IPostprocessorPipeline postprocessorPipeline;

    public JobPostprocessorJalnotecPimEstablishProducts(IUnitOfWorkFactory unitOfWorkFactory, IJalnotecPimApiService jalnotecPimApiService, IntegrationConnectorSettings integrationConnectorSettings, IPostprocessorPipeline postprocessorPipeline, DatabaseInitRunner databaseInitRunner)
        : base(unitOfWorkFactory, jalnotecPimApiService, integrationConnectorSettings, databaseInitRunner)
    {
        this.postprocessorPipeline = postprocessorPipeline;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Awaits an already-completed task only so the method can be async; every step after it
        // runs synchronously.
        await Task.CompletedTask;

        var productTransferErpNumbers = GetProductTransferErpNumbers();
        JobLogger.Info($"Found {productTransferErpNumbers.Count} products to establish in Jalnotec Pim");

        const int batchSize = 100;
        int addedProducts = 0;
        int skippedProducts = 0;
        int errorProducts = 0;

        // With 250 queued numbers, skip takes the values 0, 100 and 200, giving batches of 100,
        // 100 and 50.
        for (int skip = 0; skip < productTransferErpNumbers.Count; skip += batchSize)
        {
            var parameter = new PopulateJalnotecPimProductsParameter
            {
                ErpNumbers = productTransferErpNumbers.Skip(skip).Take(batchSize).ToList(),
            };

            var populateJalnotecPimProductsResult = postprocessorPipeline.PopulateJalnotecPimProducts(parameter);
            // A failed population logs the pipeline message and moves on; nothing is deleted, so
            // the batch stays queued.
            if (populateJalnotecPimProductsResult.ResultCode != ResultCode.Success)
            {
                JobLogger.Error(populateJalnotecPimProductsResult.Message);
                continue;
            }

            var body = new EstablishProductsRequest
            {
                Products = populateJalnotecPimProductsResult.JalnotecPimProducts,
            };

            string? response = JalnotecPimApiService.DoEstablishProductsRequest(JalnotecPimIntegrationConnection, "odata/products/establishproducts/", body);
            // A null response is skipped without logging, and the counts and queue stay unchanged
            // for this batch.
            if (response is null)
            {
                continue;
            }

            // A JSON "null" body becomes an empty map, so nothing is deleted or counted.
            var establishProductsStatuses = JsonConvert.DeserializeObject<Dictionary<string, string>>(response) ?? new Dictionary<string, string>();

            DeleteProductTransfers(establishProductsStatuses);
            UpdateRecordCounts(establishProductsStatuses, ref addedProducts, ref skippedProducts, ref errorProducts);
        }

        JobLogger.Info($"Finished establishing products in Jalnotec Pim. {addedProducts} products added, {skippedProducts} products skipped, {errorProducts} products errored");
    }

    private List<string> GetProductTransferErpNumbers()
    {
        const string sqlText = "SELECT [ERPNumber] FROM [dbo].[ProductTransfer]";

        // Reads the whole queue with no ORDER BY, so which numbers share a batch follows the order
        // in which the database returns them.
        return UnitOfWork.DataProvider.SqlQuery<string>(sqlText, null, false, 90).ToList();
    }

    private void DeleteProductTransfers(Dictionary<string, string> establishProductsStatuses)
    {
        // Only "Added" entries leave the queue; "Skipped" and "Error" rows remain and are sent
        // again on the next run.
        var erpNumbers = establishProductsStatuses.Where(o => o.Value.EqualsIgnoreCase(Added))
            .Select(o => o.Key)
            .ToArray();

        if (erpNumbers.Length == 0)
        {
            return;
        }

        // Builds one named parameter per number, for example "@erpNumber0,@erpNumber1,@erpNumber2"
        // for three numbers. The names come from the index, so the names string and the parameter
        // list built from the same lazy sequence agree.
        var parameters = erpNumbers.Select((o, i) => new SqlParameter("@erpNumber" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), o));
        var parameterNames = string.Join(",", parameters.Select(o => o.ParameterName));

        const int commandTimeoutSeconds = 90;
        const bool useTransaction = true;

        string sql = "DELETE FROM [dbo].[ProductTransfer] WHERE [ERPNumber] IN (" + parameterNames + ")";

        UnitOfWork.DataProvider.SqlExecuteNonQuery(sql, new System.Collections.ObjectModel.Collection<System.Data.IDbDataParameter>(parameters.Cast<System.Data.IDbDataParameter>().ToList()), commandTimeoutSeconds, useTransaction);
    }

    private void UpdateRecordCounts(Dictionary<string, string> establishProductsStatuses, ref int addedProducts, ref int skippedProducts, ref int errorProducts)
    {
        // The totals are passed by ref and accumulate across batches, and the job fields are
        // overwritten with the running totals each time. For example, 60 Added, 30 Skipped and 10
        // Error, followed by 20 Added, give RecordsAdded 80 and RecordCount 120.
        addedProducts += establishProductsStatuses.Where(o => o.Value.EqualsIgnoreCase(Added)).Count();
        skippedProducts += establishProductsStatuses.Where(o => o.Value.EqualsIgnoreCase(Skipped)).Count();
        errorProducts += establishProductsStatuses.Where(o => o.Value.EqualsIgnoreCase(Error)).Count();

        IntegrationJob.RecordsAdded = addedProducts;
        IntegrationJob.RecordCount = (addedProducts + skippedProducts + errorProducts);
    }
}
