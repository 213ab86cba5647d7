/*
 * Sends JSON requests to a PIM web API and hands back each response body as a string. Every call
 * goes through GetHttpResponse, which blocks on GetHttpResponseAsync. That method builds a fresh
 * request message for each attempt, adds the Accept and build-info headers, and retries timeout
 * and gateway or server-error statuses up to five times with a 30-second pause between them. The
 * paged readers follow OData next links lazily, yielding one page per request through
 * GetEntityCollection. One job logger is shared by all calls on the instance; it starts as a no-op
 * and can be replaced through SetJobLogger.
 */
using System.Data;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Logging;
using Jalnotec.Pim.Connector.B2BCommerce.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jalnotec.Pim.Connector.B2BCommerce.Services;

public class JalnotecPimApiService : IJalnotecPimApiService, IDependency
{
    private const string JsonMimeType = "application/json";
    private readonly HttpConnectionHandler httpConnectionHandler;
    /// <summary>
    /// Starts as the no-op logger so calls made before SetJobLogger still log safely; every use
    /// goes through ?. so a null passed to SetJobLogger is tolerated.
    /// </summary>
    private IJobLogger jobLogger = VoidJobLogger.Default;

    public JalnotecPimApiService(HttpConnectionHandler httpConnectionHandler) =>
        this.httpConnectionHandler = httpConnectionHandler;

    /// <summary>
    /// The body is serialized with camel-cased names. A failed call rethrows the underlying
    /// exception instead of returning.
    /// </summary>
    public string DoPostRequest(
        IntegrationConnection integrationConnection,
        string uri,
        object content)
    {
        using StringContent stringContent = GetRequestContent(content);
        return GetHttpResponse(uri, integrationConnection, HttpMethod.Post, CancellationToken.None, stringContent);
    }

    /// <summary>
    /// Passes throwException false, so a transport fault or a non-success status after retries is
    /// logged and returns an empty string instead of throwing.
    /// </summary>
    public string DoEstablishProductsRequest(
        IntegrationConnection integrationConnection,
        string uri,
        object content)
    {
        using StringContent stringContent = GetRequestContent(content);
        return GetHttpResponse(uri, integrationConnection, HttpMethod.Post, CancellationToken.None, stringContent, throwException: false);
    }

    /// <summary>
    /// For example, uri "odata/x", environment "prod", top 100 and skip 0 request
    /// "odata/x(environment='prod')?$top=100&amp;$skip=0".
    /// </summary>
    public string DoGetEntitiesForPublishingRequest(IntegrationConnection integrationConnection, string uri, string environment, int top, int skip)
    {
        var getUri = GenerateGetEntitiesForPublishingUri(uri, environment, top, skip);
        return GetHttpResponse(getUri, integrationConnection, HttpMethod.Get, CancellationToken.None);
    }

    public string DoGetRequest(IntegrationConnection integrationConnection, string uri) =>
        GetHttpResponse(uri, integrationConnection, HttpMethod.Get, CancellationToken.None);

    /// <summary>
    /// Status is added quoted and the date unquoted; a blank status or date leaves its segment out
    /// of the URI entirely.
    /// </summary>
    public string DoGetEntitiesForPublishingRequest(IntegrationConnection integrationConnection, string uri, string environment, string status, string earliestPublishedDate, int top, int skip)
    {
        var getUri = GenerateGetEntitiesForPublishingUri(uri, environment, top, skip, status, earliestPublishedDate);
        return GetHttpResponse(getUri, integrationConnection, HttpMethod.Get, CancellationToken.None);
    }

    /// <summary>
    /// Uses a fixed endpoint and is the only publishing read that passes the caller's cancellation
    /// token into the send.
    /// </summary>
    public string DoGetApprovedPropertiesForPublishing(
        IntegrationConnection integrationConnection,
        string environment,
        int top,
        int skip,
        CancellationToken cancellationToken)
    {
        var getUri = GenerateGetEntitiesForPublishingUri("odata/propertyAudits/GetApprovedPropertiesForPublishing", environment, top, skip);
        return GetHttpResponse(getUri, integrationConnection, HttpMethod.Get, cancellationToken);
    }

    public string UpdateExternalProperties(IntegrationConnection integrationConnection, UpdateExternalPropertiesRequest request)
    {
        // Only the Products dictionary is sent, and it is serialized with default member naming
        // rather than the camel casing used by GetRequestContent.
        var productsBody = JsonConvert.SerializeObject(request.Products);

        this.jobLogger?.Debug($"\nSending HTTP request to PIM\n{integrationConnection.Url}/odata/products/UpdateExternallyManagedProperties/a\n{productsBody}\n");

        using var stringContent = new StringContent(productsBody, Encoding.UTF8, JsonMimeType);

        var requestResult = GetHttpResponse(
            "odata/products/UpdateExternallyManagedProperties/a",
            integrationConnection,
            HttpMethod.Put,
            CancellationToken.None,
            stringContent);

        // A body that deserializes to null falls back to an empty response, so the filtering below
        // still runs.
        var response = JsonConvert.DeserializeObject<UpdateExternalPropertiesResponse>(requestResult)
            ?? new UpdateExternalPropertiesResponse();

        // && binds tighter than ||. A product is reported if its status is non-blank and not
        // "ProductNotUpdated", or if any property key sent for it appears in PropertyErrors. For
        // example, a product with an empty status whose sent property is listed in PropertyErrors
        // is reported. A product marked "ProductNotUpdated" with no property errors is not.
        var updateErrors = response.Products
            .Where(
                o => o.Value.IsNotBlank() && o.Value != "ProductNotUpdated" ||
                    (request.Products.ContainsKey(o.Key) && request.Products[o.Key].Any(p => response.PropertyErrors.ContainsKey(p.Key))))
            .ToDictionary(
                o => o.Key,
                o => o.Value);

        // A warning is written only when something was reported; the raw response is returned
        // either way.
        if (updateErrors.Count != 0)
        {
            var responseLogMessage = new UpdateExternalPropertiesResponse { Products = updateErrors, PropertyErrors = response.PropertyErrors };

            jobLogger?.Warning(JsonConvert.SerializeObject(responseLogMessage));
        }

        return requestResult;
    }

    public void SetJobLogger(IJobLogger jobLogger) =>
        this.jobLogger = jobLogger;

    private string GetHttpResponse(
        string endPoint,
        IntegrationConnection integrationConnection,
        HttpMethod httpMethod,
        CancellationToken cancellationToken,
        HttpContent? httpContent = null,
        bool throwException = true)
    {
        try
        {
            // Blocking on .Result wraps any fault from the async path in an AggregateException,
            // which is why only that type is caught here.
            return GetHttpResponseAsync(endPoint, integrationConnection, httpMethod, cancellationToken, httpContent).Result;
        }
        catch (AggregateException ex)
        {
            this.jobLogger?.Error(ex.Message ?? "");

            if (!throwException)
            {
                return string.Empty;
            }

            // Rethrows the inner exception with its original stack. Callers therefore see the
            // DataException built below, and the 404 filters in the child-collection readers can
            // match its message.
            ExceptionDispatchInfo.Capture(ex.InnerException ?? ex).Throw();
            throw;
        }
    }

    private async Task<string> GetHttpResponseAsync(
        string endPoint,
        IntegrationConnection integrationConnection,
        HttpMethod httpMethod,
        CancellationToken cancellationToken,
        HttpContent? httpContent = null)
    {
        // A client is requested on every call, using the connection URL as base address and the
        // connection's logon and password as credentials.
        var client = this.httpConnectionHandler.GetHttpClient(
            new GetFeatureFlagsRequest
            {
                EndpointBase = new Uri(integrationConnection.Url),
                ClientId = integrationConnection.LogOn,
                ClientSecret = integrationConnection.Password
            });

        // These are 408, 500, 502, 503 and 504. Any other status, including 404 and 429, ends the
        // loop after one attempt.
        var retryableResponseCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        var attempt = 1;

        HttpResponseMessage? response;
        while (true)
        {
            response = await MakeRequest();

            if (!retryableResponseCodes.Contains(response.StatusCode))
            {
                break;
            }

            this.jobLogger?.Debug(
                $"Attempt #{attempt}: Sending {httpMethod} request to {client.BaseAddress}{endPoint} " +
                $"failed with status code {response.StatusCode} and reason '{response.ReasonPhrase}'.");

            // Caps the loop at five sends. In the worst case there are four 30-second pauses,
            // about two minutes, before the last retryable response falls through to the status
            // check below.
            if (attempt >= 5)
            {
                break;
            }

            // The retried response is not read, so it is released before the next attempt.
            response.Dispose();

            await Task.Delay(30000);

            attempt++;
        }

        if (response == null)
        {
            throw new DataException("Error calling API. The response is null.");
        }

        // The body is read even for a failed status so it can be appended to the exception
        // message.
        var responseContent = await response.Content.ReadAsStringAsync();
        // Status code and reason phrase stay readable after the response is released.
        response.Dispose();
        if (!response.IsSuccessStatusCode)
        {
            // The message starts with " Status Code: <name>. ", e.g. "Status Code: NotFound. ".
            // GetPimTaxonomyWebsites and GetPimAttributeValues match on that exact text, so
            // changing the format changes their 404 handling.
            throw new DataException(
                $"Error calling API. Status Code: {response.StatusCode}. " +
                $"Reason Phrase: {response.ReasonPhrase}.{responseContent}");
        }

        return responseContent;

        // A new request message is built on each attempt because HttpClient does not allow the
        // same request message to be sent twice. The endpoint stays relative and is resolved
        // against the client's BaseAddress.
        async Task<HttpResponseMessage> MakeRequest()
        {
            var httpRequestMessage = new HttpRequestMessage(
                httpMethod,
                endPoint);

            try
            {
                httpRequestMessage.Headers.Accept.Add(
                    new MediaTypeWithQualityHeaderValue(JsonMimeType));
                // Every request carries the sync-client capability value and one prefixed header
                // per build-info attribute.
                httpRequestMessage.Headers.Add(
                    BuildInfoProvider.HttpHeaderSyncClientCapabilities,
                    HttpConnectionHandler.Capabilities.AsNumberString());
                foreach (var buildInfoAttribute in BuildInfoProvider.BuildInfoAttributes)
                {
                    httpRequestMessage.Headers.Add(
                        BuildInfoProvider.PrefixHeader(buildInfoAttribute.Key),
                        buildInfoAttribute.Value);
                }

                if (httpContent != null)
                {
                    httpRequestMessage.Content = httpContent;
                }

                return await client.SendAsync(httpRequestMessage, cancellationToken);
            }
            finally
            {
                // The content is detached first: disposing the request message would dispose it
                // too, and a retry sends the same content again. The caller disposes it.
                httpRequestMessage.Content = null;
                httpRequestMessage.Dispose();
            }
        }
    }

    /// <summary>
    /// For example, root "odata/x", environment "prod", status "Approved", date d, top 50 and skip
    /// 100 give
    /// "odata/x(environment='prod',status='Approved',earliestpublisheddate=d)?$top=50&amp;$skip=100".
    /// </summary>
    private static string GenerateGetEntitiesForPublishingUri(string rootPublishingUri, string environment, int top, int skip, string status = "", string earliestPublishedDate = "")
        => $"{rootPublishingUri}(environment='{environment}'" +
            $"{(status.IsNotBlank() ? ",status='" + status + "'" : string.Empty)}" +
            $"{(earliestPublishedDate.IsNotBlank() ? ",earliestpublisheddate=" + earliestPublishedDate : string.Empty)})" +
            $"?$top={top}&$skip={skip}";

    /// <summary>
    /// The iterator is lazy, so no request is sent until enumeration starts, and each new
    /// enumeration starts again from the first page. The do-while always fetches at least one page
    /// and stops once a page has no NextLink.
    /// </summary>
    public IEnumerable<IEnumerable<PimCategoryTree>> GetPimCategories(IntegrationConnection integrationConnection, CancellationToken cancellationToken)
    {
        string nextLink =
            "/odata/CategoryTrees?$select=id,parentId,name,description,urlSegment,displaySequence," +
            "excludedFromDynamicRecommendations,activateOn,deactivateOn," +
            "metaDescription,metaKeywords,openGraphTitle,openGraphUrl,pageTitle" +
            "&$expand=CategoryTaxonomy($select=id)" +
            ",SmallImageAsset($select=id,altText,urlMedium)" +
            ",LargeImageAsset($select=altText,urlLarge)" +
            ",OpenGraphImage($select=urlLarge)";

        do
        {
            var response = GetEntityCollection<PimCategoryTree>(integrationConnection, nextLink, cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimCategoryTaxonomy>> GetPimCategoryTaxonomies(
        IEnumerable<Guid> taxonomyIds,
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // The ids are joined with commas into the filter. An empty id list still sends one request
        // with "id in ()".
        string nextLink =
            "/odata/CategoryTaxonomies?$select=id" +
            "&$expand=Websites($select=websiteId)" +
            $"&$filter=id in ({string.Join(",", taxonomyIds)})";

        do
        {
            var response = GetEntityCollection<PimCategoryTaxonomy>(integrationConnection, nextLink, cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimCategoryWebsite>> GetPimTaxonomyWebsites(
        PimCategoryTaxonomy taxonomy,
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // Starts from the next link carried on the taxonomy. A blank link means no request is sent
        // and no pages are yielded.
        string nextLink = taxonomy.WebsitesNextLink;

        while (nextLink.IsNotBlank())
        {
            // Declared outside the try because C# forbids yield return inside a try block that has
            // a catch clause.
            OdataCollectionResponse<PimCategoryWebsite> response;
            try
            {
                response = GetEntityCollection<PimCategoryWebsite>(
                    integrationConnection,
                    nextLink,
                    cancellationToken);
            }
            catch (Exception e) when (e.Message.ContainsCaseInsensitive(" Status Code: NotFound. "))
            {
                this.jobLogger?.Warning(
                    "The child collection URL returned a 404 Not Found response. " +
                    $"Cannot fetch the rest of the children in this collection.\n{nextLink}");

                yield break;
            }

            yield return response.Value;

            nextLink = response.NextLink;
        }
    }

    public IEnumerable<IEnumerable<PimWebsite>> GetPimWebsites(
        IEnumerable<Guid> websiteIds,
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // Same filter shape as the taxonomy query: the ids are joined with commas, and an empty
        // list still sends one request.
        string nextLink =
            "/odata/Websites?$select=id,name,iscWebsiteId" +
            $"&$filter=id in ({string.Join(",", websiteIds)})";

        do
        {
            var response = GetEntityCollection<PimWebsite>(integrationConnection, nextLink, cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimCategoryProperty>> GetPimCategoryProperties(IntegrationConnection integrationConnection, CancellationToken cancellationToken)
    {
        // Reads the ordering and property name for each category tree link, following next links
        // until a page has none.
        string nextLink =
            "/odata/CategoryTreeProperties?$select=categoryTreeId,sortOrder" +
            "&$expand=Property($select=name)";

        do
        {
            var response = GetEntityCollection<PimCategoryProperty>(
                integrationConnection,
                nextLink,
                cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimTranslationProperty>> GetPimCategoryTranslationProperties(
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // Pages through translations for category trees, asset alt text, property display names
        // and property value names. Each row comes back with only its language code expanded.
        string nextLink =
            "/odata/TranslationProperty" +
            "?$filter=" +
            "((parentTable eq 'categorytree') or" +
            " (parentTable eq 'asset' and name eq 'alttext') or" +
            $" (parentTable eq 'property' and name eq 'displayname') or" +
            $" (parentTable eq 'propertyvalue' and name eq 'name'))" +
            " and translatedValue ne ''" + // Ignore empty values
            " and translatedValue ne null" + // Ignore empty values
            " and language/isActive eq true" + // We don't support inactive languages
            " and language/pimEnabled eq true" + // We don't support hiding languages from the PIM
            "&$select=parentTable,parentId,name,translatedValue" +
            "&$expand=language($select=languageCode)";

        do
        {
            var response = GetEntityCollection<PimTranslationProperty>(
                integrationConnection,
                nextLink,
                cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimAttribute>> GetPimAttributes(
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // Limits properties to translatable ones mapped to the _Attribute field, expanding their
        // values inline.
        string nextLink =
            "/odata/properties" +
            "?$filter=" +
            "isTranslatable eq true and " + // name is already translatable
            "propertyMappings/any(propertyMapping: propertyMapping/mappedToIscField eq '_Attribute')" +
            "&$select=id,name" +
            "&$expand=propertyValues($select=id,value)";

        do
        {
            var response = GetEntityCollection<PimAttribute>(
                integrationConnection,
                nextLink,
                cancellationToken);

            yield return response.Value;

            nextLink = response.NextLink;
        } while (nextLink.IsNotBlank());
    }

    public IEnumerable<IEnumerable<PimAttributeValue>> GetPimAttributeValues(
        PimAttribute attribute,
        IntegrationConnection integrationConnection,
        CancellationToken cancellationToken)
    {
        // Continues from the next link the attribute carried for its expanded values. It follows
        // the same blank-link and 404 rules as GetPimTaxonomyWebsites.
        string nextLink = attribute.PropertyValuesNextLink;

        while (nextLink.IsNotBlank())
        {
            OdataCollectionResponse<PimAttributeValue> response;
            try
            {
                response = GetEntityCollection<PimAttributeValue>(
                    integrationConnection,
                    nextLink,
                    cancellationToken);
            }
            catch (Exception e) when (e.Message.ContainsCaseInsensitive(" Status Code: NotFound. "))
            {
                this.jobLogger?.Warning(
                    "The child collection URL returned a 404 Not Found response. " +
                    $"Cannot fetch the rest of the children in this collection.\n{nextLink}");

                yield break;
            }

            yield return response.Value;

            nextLink = response.NextLink;
        }
    }

    /// <summary>
    /// Requests always throw on failure here, so HTTP errors surface to the caller. Only parsing
    /// falls back: a blank body gives an empty collection, and a body that is not an OData envelope
    /// is tried as a plain JSON array with no next link. If neither parse works, an empty
    /// collection is returned, which also ends the caller's paging loop.
    /// </summary>
    private OdataCollectionResponse<TEntity> GetEntityCollection<TEntity>(
        IntegrationConnection integrationConnection,
        string url,
        CancellationToken cancellationToken)
        where TEntity : class, new()
    {
        var httpResponse = GetHttpResponse(url, integrationConnection, HttpMethod.Get, cancellationToken);

        try
        {
            return httpResponse.IsBlank()
                ? new OdataCollectionResponse<TEntity>()
                : JsonConvert.DeserializeObject<OdataCollectionResponse<TEntity>>(httpResponse)!;
        }
        catch
        {
            // This plugin shouldn't need to fall back to this, but it's here just in case.
            try
            {
                var list = JsonConvert.DeserializeObject<List<TEntity>>(httpResponse)!;
                return new OdataCollectionResponse<TEntity> { Value = list, NextLink = string.Empty };
            }
            catch
            {
            }
        }

        return new OdataCollectionResponse<TEntity>();
    }

    /// <summary>
    /// Camel-cases member names, so a ProductId property is sent as "productId". It is used only by
    /// the two POST methods.
    /// </summary>
    private static StringContent GetRequestContent(object content) => new(
        JsonConvert.SerializeObject(
            content,
            new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            }),
        Encoding.UTF8,
        JsonMimeType);
}
