/*
 * Holds the settings every endpoint request carries: HTTP method, logger, base URI, client
 * credentials, cancellation token and optional timeout. Subclasses supply only the endpoint path
 * through GetEndpoint. The copying constructor takes these values from another IEndpointRequest,
 * so a follow-up request reuses the same connection settings and cancellation. The non-generic
 * variant fixes the result type to object for requests with no typed result.
 */
using System.Threading;

using System;
using Jalnotec.Integration.WebService.Interfaces;

using Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests
{
    internal abstract class BaseRequest<TResult> : IEndpointRequest<TResult> where TResult : class, new()
    {
        
        /// <summary>
        /// Defaults to GET; requests that send a body override it.
        /// </summary>
        public virtual System.Net.Http.HttpMethod HttpMethod { get; } = System.Net.Http.HttpMethod.Get;
        
        /// <summary>
        /// Defaults to the no-op logger, so a request built with the parameterless constructor
        /// still has a logger.
        /// </summary>
        public IJobLogger Logger { get; set; } = VoidJobLogger.Default;
        public Uri EndpointBase { get; set; } = new Uri(@"http://localhost:5100");
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;

        protected const string JsonMimeType = "application/json";
        protected const string ApiBase = "odata";

        public abstract string GetEndpoint();
        
        protected BaseRequest () {}
        protected BaseRequest(IEndpointRequest endpoint)
        {
            CancellationToken = endpoint.CancellationToken;
            Logger = endpoint.Logger;
            EndpointBase = endpoint.EndpointBase;
            ClientId = endpoint.ClientId;
            ClientSecret = endpoint.ClientSecret;
        }


        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual TimeSpan? RequestTimeout { get; }
    }

    internal abstract class BaseRequest : BaseRequest<object>
    {
        protected BaseRequest()
        {
        }

        protected BaseRequest(IEndpointRequest endpoint) : base(endpoint)
        {
        }
    }
}
