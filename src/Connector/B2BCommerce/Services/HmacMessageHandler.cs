/*
 * Signs each outgoing HTTP request that passes through this delegating handler with an "epi-hmac"
 * Authorization header and then forwards it down the handler chain. The signed message is built
 * from the configured application key, the request URI, the HTTP method and the full body bytes.
 * The injected factory turns that message into a declaration, and the declaration's string form
 * becomes the header value.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Services
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    using EPiServer.Turnstile.Contracts.Hmac;

    public class HmacMessageHandler : DelegatingHandler
    {
        private readonly IHmacDeclarationFactory hmacDeclarationFactory;
        private readonly string appKey;

        public HmacMessageHandler(IHmacDeclarationFactory hmacDeclarationFactory, string appKey)
        {
            this.hmacDeclarationFactory = hmacDeclarationFactory;
            this.appKey = appKey;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The message is built before the base call, so the signature covers the exact body
            // and target that will then be sent.
            var hmacMessage = await this.GetHmacMessage(request);
            var declaration = this.hmacDeclarationFactory.Create(
                hmacMessage);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "epi-hmac",
                declaration.ToString());
            return await base.SendAsync(request, cancellationToken);
        }

        private async Task<HmacMessage> GetHmacMessage(HttpRequestMessage request)
        {
            // A request with no content, such as a plain GET, is signed over an empty body instead
            // of failing on the null content.
            var body = request.Content == null ?
                new byte[] { } : await request.Content.ReadAsByteArrayAsync();
            return new DefaultHmacMessageBuilder()
                .AddApplicationKey(this.appKey)
                .AddTarget(request.RequestUri)
                .AddMethod(request.Method.ToString())
                .AddBody(body)
                .ToMessage();
        }
    }
}
