/*
 * Builds the paged URL for fetching records of one sync contract type together with their context.
 * The endpoint segment comes from a fresh TContract instance and is followed by page size and page
 * index. When a filter is set, it is appended as a URL-encoded JSON query parameter.
 */
using Jalnotec.Pim.Data;
using Jalnotec.Pim.Data.Protos;
using Newtonsoft.Json;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal class GetRecordsForSyncRequest<TContract, TContext> : BaseRequest<ResultSetWithContextProto<TContract, TContext>>
        where TContract : IConvertToByteArray, ISyncContractWithEndpoint, new()
        where TContext : IConvertToByteArray, new()
    {
        public int PageSize { get; set; } = 1000;
        
        public GetRecordsForSyncRequest()
        {
        }

        public GetRecordsForSyncRequest(IEndpointRequest endpoint) : base(endpoint)
        {
        }
        
        /// <summary>
        /// Defaults to 0 and goes into the URL after the page size, e.g. PageSize 1000 and Page 2
        /// give .../{segment}/1000/2.
        /// </summary>
        public int Page { get; set; } = 0;

        public IRecordSyncFilter Filter { get; set; }

        public override string GetEndpoint()
        {
            if (Filter != null)
            {
                return $"{ApiBase}/SyncContracts/GetRecordsForSync/{ new TContract().EndpointSegment}/{PageSize}/{Page}?filter={Filter.GetObjectAsUrlEncodedString(JsonConvert.SerializeObject)}";
            }
            return $"{ApiBase}/SyncContracts/GetRecordsForSync/{ new TContract().EndpointSegment}/{PageSize}/{Page}";
        }
    }
}
