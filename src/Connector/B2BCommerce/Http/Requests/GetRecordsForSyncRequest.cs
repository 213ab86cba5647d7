namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    using System.Net.Http;

    using Jalnotec.Pim.Data;
    using Jalnotec.Pim.Data.Protos;

    /// <summary>
    /// Handles making the GetRecordsForSync API routes.
    /// </summary>
    /// <typeparam name="TContract">The sync contract type whose records are requested.</typeparam>
    /// <typeparam name="TContext">The sync context type returned with the records.</typeparam>
    internal class GetRecordsForSyncRequest<TContract, TContext> :
            BaseRequest<ResultSetWithContextProto<TContract, TContext>>
        where TContract : IConvertToByteArray, ISyncContractWithEndpoint, new()
        where TContext : IConvertToByteArray, new()
    {
        /// <summary>
        /// Records per page; the value goes directly into the route.
        /// </summary>
        public int PageSize { get; set; } = 1_000;

        public GetRecordsForSyncRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetRecordsForSyncRequest{TContract,TContext}" /> class with the passed in endpoint.
        /// </summary>
        /// <param name="endpoint">The base <see cref="IEndpointRequest" /> endpoint.</param>
        public GetRecordsForSyncRequest(IEndpointRequest endpoint)
            : base(endpoint)
        {
        }

        /// <summary>
        /// Gets or sets the current page to pull (zero indexed).
        /// </summary>
        public int Page { get; set; } = 0;

        /// <inheritdoc />
        public override string GetEndpoint()
        {
            // A throwaway instance is created only to read the endpoint segment for the contract
            // type.
            var seedContract = new TContract();
            var endpointSegment = seedContract.EndpointSegment;

            // For example, PageSize 1000 and Page 2 give ".../GetRecordsForSync/{segment}/1000/2",
            // which covers records 2000 to 2999.
            return $"{ApiBase}/SyncContracts/GetRecordsForSync/{endpointSegment}/{this.PageSize}/{this.Page}";
        }
    }
}
