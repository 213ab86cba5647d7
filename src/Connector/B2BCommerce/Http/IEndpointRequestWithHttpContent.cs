/*
 * Extends an endpoint request with a request body supplied as HttpContent.
 */
using System.Net.Http;

namespace Jalnotec.Pim.Connector.B2BCommerce.Http;

internal interface IEndpointRequestWithHttpContent : IEndpointRequest
{
    HttpContent GetHttpContent();
}
