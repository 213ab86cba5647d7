/*
 * Sends a POST with a JSON body listing the product numbers to publish. GetHttpContent wraps the
 * set in a transfer object and serializes it with camel-case naming as UTF-8 application/json.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal class PublishApprovedProductsRequest : BaseRequest, IEndpointRequestWithHttpContent
    {
        private static readonly JsonSerializerSettings settings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// The set ignores case, so "ABC1" and "abc1" are kept once.
        /// </summary>
        public HashSet<string> ProductNumbers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The only constructor takes an existing request, so credentials, base URI and
        /// cancellation are copied from it.
        /// </summary>
        public PublishApprovedProductsRequest(IEndpointRequest endpoint) : base(endpoint)
        {
        }

        public override HttpMethod HttpMethod => HttpMethod.Post;

        public override string GetEndpoint()
        {
            return $"odata/products/publishproducts/";
        }

        public HttpContent GetHttpContent()
        {
            var payload = new TransferObject
            {
                ProductNumbers = ProductNumbers
            };

            return new StringContent(JsonConvert.SerializeObject(payload, settings), Encoding.UTF8,
                JsonMimeType);
        }

        /// <summary>
        /// Serializes as {"productNumbers": [...]}; the explicit JsonProperty name fixes the key.
        /// </summary>
        private class TransferObject
        {
            [JsonProperty("productNumbers")]
            public ICollection<string> ProductNumbers { get; set; } = Array.Empty<string>();
        }
    }
}
