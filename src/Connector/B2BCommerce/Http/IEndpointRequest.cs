/*
 * Gathers what is needed to send one HTTP request: the target address and verb, client
 * credentials, cancellation, an optional timeout and a job logger.
 */
using System;
using System.Net.Http;
using System.Threading;
using Jalnotec.Integration.WebService.Interfaces;

namespace Jalnotec.Pim.Connector.B2BCommerce.Http;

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
