/*
 * Sends HMAC-signed HTTP requests described by endpoint-request objects and turns their responses
 * into typed results. GetBytesDataAs and GetStringDataAs call the protected readers. Both readers
 * go through GetResponseCommon, which builds the signing handler, client, headers and optional
 * body, sends the request and logs failed statuses. A failed status becomes an empty byte array or
 * an empty string; the byte path then throws InvalidDataException and the string path returns a
 * fresh default instance. The handler keeps only the client provider, so every per-call setting
 * comes from the request object.
 */
namespace Jalnotec.Pim.Connector.B2BCommerce.Http
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    using Jalnotec.Common.Helpers;
    using Jalnotec.Common.HttpUtilities;
    using Jalnotec.Core.Interfaces.Dependency;
    using Jalnotec.Pim.Connector.B2BCommerce.Services;
    using Jalnotec.Pim.Data;
    using Jalnotec.Pim.Data.Protos;

    using EPiHmacUtilities =
        EPiServer.Turnstile.Contracts.Hmac;

    public class HttpConnectionHandler :
        ISingletonLifetime
    {
        private static readonly string JsonMimeType = "application/json";
        /// <summary>
        /// Used whenever the request's RequestTimeout is null, which is what the base request class
        /// returns unless a subclass overrides it.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(10);
        private readonly HttpClientProvider httpClientProvider;

        public HttpConnectionHandler(HttpClientProvider httpClientProvider)
        {
            this.httpClientProvider = httpClientProvider;
        }

        /// <summary>
        /// Gets the byte array response as a <see cref="TResultType"/>.
        /// </summary>
        /// <param name="syncRequest">A <see cref="BaseRequest"/> class to make the web request.</param>
        /// <typeparam name="TResultType"><inheritdoc cref="IEndpointRequest{TResult}"/></typeparam>
        /// <returns><inheritdoc cref="GetStringDataAs{TResultType}"/></returns>
        /// <exception cref="InvalidDataException">throws an exception when the byte array from the api is empty</exception>
        public virtual async Task<TResultType> GetBytesDataAs<TResultType>(IEndpointRequest<TResultType> syncRequest)
            where TResultType : IConvertToByteArray, new()
        {
            var array = await this.GetResponseDataAsBytes(syncRequest).ConfigureAwait(false);
            // A non-success status also arrives here as an empty array, so failed calls and empty
            // bodies both raise the exception below.
            if (array.Length != 0)
            {
                return array.ConvertFromByteArray<TResultType>();
            }

            throw new InvalidDataException("Byte array was empty!");
        }

        /// <summary>
        /// Gets the string response as a <see cref="TResultType"/>
        /// </summary>
        /// <param name="syncEndpoint">Sync endpoint configuration</param>
        /// <typeparam name="TResultType">The type of deserialized object to return.</typeparam>
        /// <returns>The string response from the Api</returns>
        public virtual async Task<TResultType> GetStringDataAs<TResultType>(IEndpointRequest<TResultType> syncEndpoint)
            where TResultType : class, new()
        {
            var stringResult = await this.GetResponseDataAsString(syncEndpoint).ConfigureAwait(false);
            // Matches only a non-null, non-empty body; a null or empty string falls through to a
            // default instance.
            if (stringResult is { Length: > 0 } jsonContent)
            {
                // When TResultType is object, as for requests built on the non-generic base, the
                // raw body string is returned as-is instead of being deserialized with
                // Newtonsoft.Json.
                return typeof(TResultType) == typeof(object) ? jsonContent as TResultType :  Newtonsoft.Json.JsonConvert.DeserializeObject<TResultType>(jsonContent);
            }

            // Failed statuses land here too, so the result alone cannot tell an error from an
            // empty body; the failure was already logged in GetResponseCommon.
            return new TResultType();
        }

        /// <summary>
        /// Gets the api's byte array response
        /// </summary>
        /// <param name="syncEndpoint">Sync endpoint configuration</param>
        /// <returns>The byte array response from the Api</returns>
        protected virtual async Task<byte[]> GetResponseDataAsBytes(IEndpointRequest syncEndpoint)
        {
            var response = await this.GetResponseCommon(syncEndpoint).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<byte>();
            }

            // The body is read through ReadAsAsync as a byte array, honoring the request's
            // cancellation token.
            return await response.Content.ReadAsAsync<byte[]>(syncEndpoint.CancellationToken);
        }

        /// <summary>
        /// Gets the api's string response
        /// </summary>
        /// <param name="syncEndpoint">Sync endpoint configuration</param>
        /// <returns>The string response from the Api</returns>
        protected virtual async Task<string> GetResponseDataAsString(IEndpointRequest syncEndpoint)
        {
            var response = await this.GetResponseCommon(syncEndpoint).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> GetResponseCommon(IEndpointRequest syncEndpoint)
        {
            // The stored client secret is AES-decrypted and the result Base64-decoded into the raw
            // SHA-256 HMAC key; a decrypted value that is not valid Base64 throws FormatException.
            var secretKey = Convert.FromBase64String(EncryptionHelper.DecryptAes(syncEndpoint.ClientSecret));
            // The signing handler wraps a new HttpClientHandler and signs with the client id and
            // that key; the provider receives it with the base address and timeout to build the
            // client.
            using var hmacMessageHandler = new HmacMessageHandler(new EPiHmacUtilities.DefaultHmacDeclarationFactory(new EPiHmacUtilities.Sha256HmacAlgorithm(secretKey)), syncEndpoint.ClientId)
            {
                InnerHandler = new HttpClientHandler(),
            };
            var client = this.httpClientProvider.GetHttpClientWithMessageHandler(
                syncEndpoint.EndpointBase,
                syncEndpoint.RequestTimeout ?? RequestTimeout,
                hmacMessageHandler
            );

            var httpMethod = syncEndpoint.HttpMethod;
            var endpoint = syncEndpoint.GetEndpoint();
            using var requestMessage = new HttpRequestMessage(httpMethod, endpoint);

            // Every request asks for JSON, including those read through the byte path.
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMimeType));

            // Sends the connector's capability set as a number string, followed by one prefixed
            // header per build-info attribute.
            requestMessage.Headers.Add(BuildInfoProvider.HttpHeaderSyncClientCapabilities, JalnotecPimApiService.Capabilities.AsNumberString());

            foreach (var attribute in BuildInfoProvider.BuildInfoAttributes)
            {
                requestMessage.Headers.Add(BuildInfoProvider.PrefixHeader(attribute.Key), attribute.Value);
            }
            
            // Only requests implementing the content interface can carry a body, and a null
            // content leaves the request without one.
            if (syncEndpoint is IEndpointRequestWithHttpContent syncEndpointWithHttpContent)
            {
                var httpContent = syncEndpointWithHttpContent.GetHttpContent();
                if (httpContent != null)
                {
                    requestMessage.Content = httpContent;
                }
            }

            var response = await client.SendAsync(requestMessage, syncEndpoint.CancellationToken).ConfigureAwait(false);
            // The failure is logged with the method, base address plus endpoint, status and
            // reason, but the response is still returned so each reader picks its own fallback.
            if (!response.IsSuccessStatusCode)
            {
                syncEndpoint.Logger.Error(
                    $"Sending {httpMethod} request to {client.BaseAddress}{endpoint} failed with status code {response.StatusCode} and reason '{response.ReasonPhrase}'.");
            }

            return response;
        }
    }
}
