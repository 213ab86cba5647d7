/*
 * Runs the connector's HTTP client against an HttpListener on a free loopback port. Its Serve loop
 * records each request's method, raw URL, body and three headers, then answers with the next
 * queued status (or 200 once the queue is empty) and a JSON body that turns the rewrite flag on.
 * The connection uses the Base64 form of Key as its password, so a test can rebuild the HMAC
 * signature from the same bytes. Other tests check retries on 5xx answers and that
 * HttpConnectionHandler hands out the right client per client id under concurrent calls.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EPiServer.Turnstile.Contracts.Hmac;
using Jalnotec.Data.Entities;
using Jalnotec.Integration.WebService.Interfaces;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http;
using Jalnotec.Pim.Connector.B2BCommerce.Features.Http.Requests;
using Jalnotec.Pim.Connector.B2BCommerce.Services;

namespace Jalnotec.Pim.Connector.B2BCommerce.Tests;

/// <summary>The connector's PIM client against a scripted server that records what it receives.</summary>
public sealed class HttpRulesTests : IDisposable
{
    private static readonly byte[] Key = "test signing key"u8.ToArray();

    private readonly HttpListener listener = new();
    /// <summary>
    /// Each queued status answers exactly one request, in order.
    /// </summary>
    private readonly Queue<HttpStatusCode> statuses = new();
    /// <summary>
    /// Written by the Serve loop under a lock and read by the test thread.
    /// </summary>
    private readonly List<(string Method, string Target, string Body, string? Authorization, string? Capabilities, string? Version)> received = [];
    private readonly IntegrationConnection connection;

    public HttpRulesTests()
    {
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Serve);
        // A fresh LogOn per instance gives each test its own client id.
        connection = new IntegrationConnection { Url = $"http://127.0.0.1:{port}/", LogOn = "client-" + Guid.NewGuid().ToString("N"), Password = Convert.ToBase64String(Key) };
    }

    public void Dispose() => listener.Close();

    [Fact]
    public async Task Requests_carry_a_verifiable_hmac_header_and_the_client_headers()
    {
        var handler = new HttpConnectionHandler();
        var flags = await handler.GetStringDataAs(new GetFeatureFlagsRequest { EndpointBase = new Uri(connection.Url), ClientId = connection.LogOn, ClientSecret = connection.Password });

        Assert.True(flags.IsRewriteEnabled());
        var request = received.Single();
        Assert.Equal(("3", "1.0.0"), (request.Capabilities, request.Version));
        Assert.StartsWith("epi-hmac ", request.Authorization);
        // The header value after the scheme prefix must parse as a declaration. Its timestamp and
        // nonce cannot be predicted, so they are taken from it below.
        Assert.True(HmacDeclaration.TryParse(request.Authorization!["epi-hmac ".Length..], out var declaration));
        // Signs the same parts the client should have signed: client id as application key, server
        // base plus recorded path as target, GET and an empty body. Equal strings mean the
        // signature checks out with Key.
        var expected = new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(Key)).Create(new DefaultHmacMessageBuilder()
            .AddApplicationKey(connection.LogOn).AddTarget(new Uri(new Uri(connection.Url), request.Target)).AddMethod("GET").AddBody([])
            .AddTimestamp(declaration!.Timestamp).AddNonce(declaration.Nonce).ToMessage());
        Assert.Equal(expected.ToString(), declaration.ToString());
    }

    [Fact]
    public void Api_service_retries_a_5xx_with_the_same_body_and_fails_when_retries_run_out()
    {
        var service = new JalnotecPimApiService(new HttpConnectionHandler());
        statuses.Enqueue(HttpStatusCode.ServiceUnavailable);

        service.DoPostRequest(connection, "odata/languages/syncisc/", new { Languages = new[] { "en-us" } });

        // One 503 then the default 200 gives the first try plus one retry, each carrying the body
        // with Languages serialized as "languages".
        Assert.Equal(2, received.Count);
        Assert.All(received, o => Assert.Equal("{\"languages\":[\"en-us\"]}", o.Body));

        received.Clear();
        for (var i = 0; i < 5; i++)
        {
            statuses.Enqueue(HttpStatusCode.BadGateway);
        }

        var error = Assert.Throws<DataException>(() => service.DoGetRequest(connection, "odata/features"));
        Assert.StartsWith("Error calling API. Status Code: BadGateway.", error.Message);
        // Five 502s use up every attempt, one try plus four retries, and the DataException message
        // names the status.
        Assert.Equal(5, received.Count);
    }

    [Fact]
    public async Task Concurrent_requests_for_two_client_ids_each_get_the_client_of_their_own_id()
    {
        var handler = new HttpConnectionHandler();
        var key = Convert.ToBase64String(Key);
        var other = "b" + Guid.NewGuid().ToString("N");
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first call sets entered from inside its secret lookup and then blocks until release
        // is set. This lets the second call, for an id starting with b, run while the first is
        // still in progress; LongRunning gives each call its own thread.
        var first = Task.Factory.StartNew(() => handler.GetHttpClient(new ClientRequest("a" + Guid.NewGuid().ToString("N"), () => { entered.Set(); release.Wait(); return key; })), TaskCreationOptions.LongRunning);
        entered.Wait();
        var second = Task.Factory.StartNew(() => handler.GetHttpClient(new ClientRequest(other, () => key)), TaskCreationOptions.LongRunning);
        second.Wait(500);
        release.Set();
        await Task.WhenAll(first, second);

        // The host comes from the id's first letter, so b.test shows that the client returned for
        // the second id was built from that id's own request.
        Assert.Equal("b.test", handler.GetHttpClient(new ClientRequest(other, () => key)).BaseAddress!.Host);
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var headers = context.Request.Headers;
            lock (received)
            {
                received.Add((context.Request.HttpMethod, context.Request.RawUrl!, reader.ReadToEnd(), headers["Authorization"], headers["PimClientSyncCapabilities"], headers["PimClientPackageVersion"]));
            }

            // An empty queue falls back to 200.
            context.Response.StatusCode = (int)(statuses.TryDequeue(out var status) ? status : HttpStatusCode.OK);
            var body = Encoding.UTF8.GetBytes("{\"commerce-performance-rewrite\":true}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>A request whose secret is read through the given function, so a test can hold it there.</summary>
    private sealed record ClientRequest(string ClientId, Func<string> Secret) : IEndpointRequest
    {
        public HttpMethod HttpMethod => HttpMethod.Get;

        public Uri EndpointBase => new($"http://{ClientId[..1]}.test/");

        /// <summary>
        /// Read on every access, which lets the concurrency test block inside it.
        /// </summary>
        public string ClientSecret => Secret();

        public CancellationToken CancellationToken => default;

        public TimeSpan? RequestTimeout => null;

        public IJobLogger Logger => null!;

        public string GetEndpoint() => string.Empty;
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose an unused port; the socket is released on return so the
        // listener can take it.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
