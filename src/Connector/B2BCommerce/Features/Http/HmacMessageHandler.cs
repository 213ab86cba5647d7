/*
 * Signs each outgoing HTTP request with an HMAC authorization header before passing it down the
 * handler pipeline. SendAsync first builds an HmacMessage from the application key, target URI,
 * HTTP method and full request body. It then asks the injected declaration factory to turn that
 * message into the header value under the epi-hmac scheme.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Turnstile.Contracts.Hmac;

namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http
{
    public class HmacMessageHandler : DelegatingHandler
    {
        private readonly IHmacDeclarationFactory hmacDeclarationFactory;
        private readonly string appKey;

        public HmacMessageHandler(IHmacDeclarationFactory hmacDeclarationFactory, string appKey)
        {
            this.hmacDeclarationFactory = hmacDeclarationFactory;
            this.appKey = appKey;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var message = await GetHmacMessage(request);

            // The header is set before base.SendAsync so the inner handler sends the signed
            // request; any Authorization header already present is replaced.
            request.Headers.Authorization =
                new AuthenticationHeaderValue("epi-hmac", hmacDeclarationFactory.Create(message).ToString());
            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<HmacMessage> GetHmacMessage(HttpRequestMessage request)
        {
            var content = request.Content;
            // A request without content is signed over an empty byte array instead of failing on
            // null.
            var requestBody = content == null ? Array.Empty<byte>() : await content.ReadAsByteArrayAsync();

            return new DefaultHmacMessageBuilder()
                .AddApplicationKey(appKey)
                .AddTarget(request.RequestUri)
                .AddMethod(request.Method.ToString())
                .AddBody(requestBody)
                .ToMessage();
        }
    }
}
