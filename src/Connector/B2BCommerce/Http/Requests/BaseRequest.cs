namespace Jalnotec.Pim.Connector.B2BCommerce.Http.Requests
{
    using System;
    using System.Net.Http;
    using System.Threading;

    using Jalnotec.Integration.WebService.Interfaces;

    /// <summary>
    /// Non-generic form whose response is read as a plain object, such as raw JSON text.
    /// </summary>
    internal abstract class BaseRequest :
        BaseRequest<object>
    {
        protected BaseRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRequest{TResult}" /> class.
        /// </summary>
        /// <param name="endpoint">The endpoint request whose settings are copied.</param>
        protected BaseRequest(IEndpointRequest endpoint)
            : base(endpoint)
        {
        }
    }

    /// <summary>
    /// The common class that is the base for all the other request classes.
    /// </summary>
    /// <remarks>
    /// This class can be used directly with its <see cref="BaseRequest" /> non-generic pseudonym.
    /// </remarks>
    /// <typeparam name="TResult">The class that will individually be deserialized from the endpoint's response.</typeparam>
    internal abstract class BaseRequest<TResult> :
        IEndpointRequest<TResult>
        where TResult : class, new()
    {
        /// <summary>
        /// Route prefix shared by every endpoint path.
        /// </summary>
        protected const string ApiBase = "odata";

        protected BaseRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseRequest{TResult}" /> class.
        /// </summary>
        /// <param name="endpoint">The endpoint request whose settings are copied.</param>
        protected BaseRequest(IEndpointRequest endpoint)
        {
            // Copies cancellation, logging, address and credentials so a follow-up request reaches
            // the same API with the same signing.
            this.CancellationToken = endpoint.CancellationToken;
            this.Logger = endpoint.Logger;
            this.EndpointBase = endpoint.EndpointBase;
            this.ClientId = endpoint.ClientId;
            this.ClientSecret = endpoint.ClientSecret;
        }

        public CancellationToken CancellationToken { get; set; }

        public abstract string GetEndpoint();

        /// <summary>
        /// Subclasses override this to use a verb other than GET.
        /// </summary>
        public virtual HttpMethod HttpMethod { get; } = HttpMethod.Get;

        public IJobLogger Logger { get; set; } = VoidJobLogger.Default;

        /// <summary>
        /// Gets sets the base URL to hit the PIM connector API.
        /// </summary>
        public Uri EndpointBase { get; set; } = new("http://localhost:5100/");

        public string ClientId { get; set; } = string.Empty;

        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Null means the handler's default timeout of ten minutes applies.
        /// </summary>
        public virtual TimeSpan? RequestTimeout { get; }
    }
}
