/*
 * Sends HMAC-signed HTTP requests described by endpoint request objects and turns the replies into
 * typed results. The public GetBytesDataAs and GetStringDataAs go through the protected byte or
 * string readers, which both call GetResponseCommon. GetResponseCommon builds the message with
 * Accept, capability and build-info headers, sends it, and logs any failed status. All instances
 * share one static HttpClient guarded by a lock, and it is rebuilt with a new signing handler
 * whenever a request arrives with a different ClientId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using EPiServer.Turnstile.Contracts.Hmac;

using Jalnotec.Common.Helpers;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.Capabilities;
using Jalnotec.Pim.Data;

using Newtonsoft.Json;


namespace Jalnotec.Pim.Connector.B2BCommerce.Features.Http
{
	/// <summary>
	/// Handles HTTP connections.
	/// </summary>
	public class HttpConnectionHandler : ISingletonLifetime, IDependency
	{
			private const string JsonMimeType = "application/json";
			/// <summary>
			/// Used as the client timeout only when the endpoint request supplies no RequestTimeout
			/// of its own.
			/// </summary>
			private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(10);

			/// <summary>
			/// Shared by every instance and every request; only GetHttpClient replaces it, under
			/// httpClientLock, together with previousClientId and hmacMessageHandler.
			/// </summary>
			private static HttpClient httpClient;
			private static string previousClientId = string.Empty;

			private static HmacMessageHandler hmacMessageHandler;

			/// <summary>
			/// Guards the shared client and its ClientId, so that a request never gets the client
			/// built for another ClientId.
			/// </summary>
			private static readonly object httpClientLock = new object();

			/// <summary>
			/// Sent on every request as a numeric string in the capabilities header.
			/// </summary>
			internal static SyncClientCapabilities Capabilities = SyncClientCapabilities.HasCapabilities | SyncClientCapabilities.HasInitializeProductsForPublishing;

			public HttpConnectionHandler() { }

			/// <summary>
			/// Gets the data from the endpoint as a class from the byte array.
			/// For byte arrays only.
			/// </summary>
			public virtual async Task<TResultType> GetBytesDataAs<TResultType> (IEndpointRequest<TResultType> syncRequest)
		where TResultType : IConvertToByteArray, new()
		{
			byte[] data = await this.GetResponseDataAsBytes(syncRequest);

			return data.Length switch
			{
				0 => throw new InvalidDataException("Byte array was empty!"),
				_ => data.ConvertFromByteArray<TResultType>()
			};
		}

		/// <summary>
		/// Gets the data from the endpoint as a class from the string.
		/// For strings and JSON.
		/// </summary>
		public virtual async Task<TResultType> GetStringDataAs<TResultType>(IEndpointRequest<TResultType> syncEndpoint)
		where TResultType : class, new()
		{
			if (await this.GetResponseDataAsString(syncEndpoint) is not string jsonContent || jsonContent.Length == 0)
			{
				return new TResultType();
			}

			return typeof(TResultType) == typeof(object)
				? jsonContent as TResultType
				: JsonConvert.DeserializeObject<TResultType>(jsonContent);
		}

		/// <summary>
		/// Gets the data from the endpoint based on the IEndpointRequest supplied, as an array of bytes.
		/// </summary>
		protected virtual async Task<byte[]> GetResponseDataAsBytes(IEndpointRequest syncEndpoint)
		{
			HttpResponseMessage response = await this.GetResponseCommon(syncEndpoint);

			// The failure itself has already been logged in GetResponseCommon, so only the empty
			// result is produced here.
			return !response.IsSuccessStatusCode
				? Array.Empty<byte>()
				: await response.Content.ReadAsAsync<byte[]>(syncEndpoint.CancellationToken);
		}

		/// <summary>
		/// Gets the data from the endpoint based on the IEndpointRequest supplied, as a string.
		/// </summary>
		protected virtual async Task<string> GetResponseDataAsString(IEndpointRequest syncEndpoint)
		{
			HttpResponseMessage response = await this.GetResponseCommon(syncEndpoint);

			return !response.IsSuccessStatusCode
				? string.Empty
				: await response.Content.ReadAsStringAsync();
		}

		/// <summary>
		/// Returns the response even on failure status so that each caller can choose its own empty
		/// result; errors from SendAsync, including cancellation or timeout, propagate unchanged.
		/// </summary>
		private async Task<HttpResponseMessage> GetResponseCommon(IEndpointRequest syncEndpoint)
		{
			HttpClient client = this.GetHttpClient(syncEndpoint);
			HttpMethod httpMethod = syncEndpoint.HttpMethod;
			string requestUri = syncEndpoint.GetEndpoint();

			using HttpRequestMessage httpRequestMessage = new (httpMethod, requestUri);
			httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMimeType));

			httpRequestMessage.Headers.Add(BuildInfoProvider.HttpHeaderSyncClientCapabilities, Capabilities.AsNumberString());

			foreach (KeyValuePair<string, string> buildInfoAttribute in BuildInfoProvider.BuildInfoAttributes)
			{
				httpRequestMessage.Headers.Add(BuildInfoProvider.PrefixHeader(buildInfoAttribute.Key), buildInfoAttribute.Value);
			}

			// A body is attached only when the request supports content and actually returns some;
			// otherwise the message is sent without content.
			if (syncEndpoint is IEndpointRequestWithHttpContent requestWithHttpContent && requestWithHttpContent.GetHttpContent() is { } content)
			{
				httpRequestMessage.Content = content;
			}

			HttpResponseMessage response = await client.SendAsync(httpRequestMessage, syncEndpoint.CancellationToken);

			if (!response.IsSuccessStatusCode)
			{
				syncEndpoint.Logger.Error($"Sending {httpMethod} request to {client.BaseAddress}{requestUri} failed with status code {response.StatusCode} and reason '{response.ReasonPhrase}'.");
			}

			return response;
		}

			/// <summary>
			/// Reuses the shared client while the ClientId stays the same. That means the
			/// BaseAddress and Timeout set by the first request for a ClientId stay in force for
			/// later requests with that ClientId. A new ClientId replaces the signing handler and
			/// the client.
			/// </summary>
			internal virtual HttpClient GetHttpClient(IEndpointRequest syncEndpoint)
			{
				lock (httpClientLock)
				{
					if (httpClient is not null
						&& previousClientId == syncEndpoint.ClientId)
					{
						return httpClient;
					}

					previousClientId = syncEndpoint.ClientId;

					// The signing key comes from the ClientSecret: it is decrypted by
					// DecryptSecret and then Base64-decoded, so a secret that does not decode to
					// Base64 throws here while the lock is held.
					hmacMessageHandler = new HmacMessageHandler(
						new DefaultHmacDeclarationFactory(
							new Sha256HmacAlgorithm(Convert.FromBase64String(DecryptSecret(syncEndpoint.ClientSecret)))), syncEndpoint.ClientId)
					{
						InnerHandler = new HttpClientHandler()
					};

					// The false argument keeps the client from disposing hmacMessageHandler when
					// the client itself is disposed.
					return httpClient = new HttpClient(hmacMessageHandler, false)
					{
						BaseAddress = syncEndpoint.EndpointBase,
						Timeout = syncEndpoint.RequestTimeout ?? RequestTimeout,
					};
				}
			}

		internal static string DecryptSecret(string encryptedSecret)
		{
			return EncryptionHelper.DecryptAes(encryptedSecret);
		}
	}
}
