/*
 * Extends an endpoint request with the HTTP body sent along with it.
 */
using System.Net.Http;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http
{
	internal interface IEndpointRequestWithHttpContent : IEndpointRequest
	{
		HttpContent GetHttpContent();
	}
}
