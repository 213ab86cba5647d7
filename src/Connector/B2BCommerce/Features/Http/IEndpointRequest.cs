/*
 * Describes one outbound HTTP call: relative endpoint and method, base URI, client credentials,
 * cancellation, optional timeout and the job logger.
 */
using System;
using System.Net.Http;
using System.Threading;
using Jalnotec.Integration.WebService.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http
{
	public interface IEndpointRequest
	{
		string GetEndpoint();

		HttpMethod HttpMethod { get; }

		Uri EndpointBase { get; }

		string ClientId { get; }

		string ClientSecret { get; }

		CancellationToken CancellationToken { get; }

		TimeSpan? RequestTimeout { get; }

		IJobLogger Logger { get; }
	}
}
