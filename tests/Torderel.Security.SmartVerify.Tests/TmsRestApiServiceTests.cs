/*
 * Tests TmsRestApiService against an in-memory HTTP handler and fakes of the token and HTTP client
 * services, so no network is used. Server answers the id list request at the list path. Any other
 * path is answered as one transaction, whose id is the rest of the path and whose body is
 * generated unless Bodies holds one. FakeHandler records every request with its body, and Create
 * wires a service to it and logs the added and removed events as strings in the order raised. The
 * tests check how a refresh adds, removes, fetches and fails, and what a validation post sends and
 * returns.
 */
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Xunit;

namespace Torderel.Security.SmartVerify.Tests;

public class TmsRestApiServiceTests
{
    /// <summary>A fake server: answers through a function and keeps the requests.</summary>
    internal sealed class FakeHandler : HttpMessageHandler
    {
        /// <summary>
        /// Builds each response from the request and its body read as text.
        /// </summary>
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> answer;

        public FakeHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => this.answer = answer;

        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request without content is recorded with an empty body rather than null.
            var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add((request, body));
            return answer(request, body);
        }
    }

    internal sealed class FakeHttpClientService : IHttpClientService
    {
        /// <summary>
        /// The client has no base address, so the service has to build absolute URIs from its
        /// options.
        /// </summary>
        public FakeHttpClientService(HttpMessageHandler handler) => HttpClient = new HttpClient(handler);

        public HttpClient HttpClient { get; }

        public (ProxyMode Mode, string Hostname, int Port, SecureString Password) Proxy { get; private set; }

        /// <summary>
        /// Only the mode, host, port and password are kept; the bypass flag and user name are
        /// dropped.
        /// </summary>
        public void SetProxy(ProxyMode proxyMode, bool bypassProxyOnLocal, string proxyHostname, int proxyPort, string proxyUserName, SecureString proxyUserPassword) =>
            Proxy = (proxyMode, proxyHostname, proxyPort, proxyUserPassword);
    }

    internal sealed class FakeTokenService : IAuthenticationTokenService
    {
        /// <summary>
        /// A test sets this to an error name to make the token fetch fail, and then expects the
        /// service to map that name to a TmsApiError.
        /// </summary>
        public string Token { get; set; } = "token-1";
        public X509Certificate2 Certificate { get; private set; }
        public int Revokes { get; private set; }
        public Task<string> GetAccessTokenAsync() => Task.FromResult(Token);
        public void SetCertificate(X509Certificate2 x509Certificate2) => Certificate = x509Certificate2;
        public Task<bool> RevokeTokensAsync()
        {
            Revokes++;
            return Task.FromResult(true);
        }
    }

    internal static HttpResponseMessage Answer(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The generated body carries the requested id, so its TransactionId always matches the key it
    /// was fetched under. Its exact text matters because the service hashes the body as received.
    /// </summary>
    private static string TransactionJson(string id) =>
        "{\"TransactionData\":{\"TransactionId\":\"" + id + "\",\"TransactionType\":\"confirmation\",\"Timeout\":\"2030-01-01T10:00:00+01:00\"}}";

    /// <summary>
    /// The list URI is joined to the base, and the validate URI with its leading slash is appended
    /// after the transaction id, as the post test's expected URI shows.
    /// </summary>
    private static readonly IOptions<TmsRestApiServiceOptions> Options = Microsoft.Extensions.Options.Options.Create(
        new TmsRestApiServiceOptions { BaseUri = "http://tms.test/", TransactionRequestUri = "api/transactions/", ValidateTransactionUri = "/validate" });

    private sealed class Server
    {
        /// <summary>
        /// The fields are public so tests can change the id list, a raw list body, the list status
        /// or single transaction bodies between refreshes.
        /// </summary>
        public string[] Ids = Array.Empty<string>();
        public string ListJson;
        public HttpStatusCode ListStatus = HttpStatusCode.OK;
        public Dictionary<string, string> Bodies = new();

        public HttpResponseMessage Answer(HttpRequestMessage request, string body)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Only the exact list path returns the id list. ListJson, when set, replaces the
            // generated list so that broken or null JSON can be served.
            if (path == "/api/transactions/")
            {
                return TmsRestApiServiceTests.Answer(ListStatus, ListJson ?? "{\"TransactionsIds\":[" + string.Join(",", Ids.Select(i => "\"" + i + "\"")) + "]}");
            }

            // Any other path is read as a single transaction; for example, /api/transactions/c
            // gives id c.
            var id = path["/api/transactions/".Length..];
            return TmsRestApiServiceTests.Answer(HttpStatusCode.OK, Bodies.TryGetValue(id, out var json) ? json : TransactionJson(id));
        }
    }

    private static (TmsRestApiService Service, FakeHandler Handler, FakeTokenService Token, List<string> Events) Create(Server server)
    {
        var handler = new FakeHandler(server.Answer);
        var token = new FakeTokenService();
        var service = new TmsRestApiService(NullLogger<TmsRestApiService>.Instance, token, new FakeHttpClientService(handler), Options);
        var events = new List<string>();
        // Each added event records both the key and the id inside the fetched body, so "+a:a"
        // shows that the body belongs to its key.
        service.TransactionAdded += (_, added) => events.Add("+" + added.transactionId + ":" + added.transaction.TransactionData.TransactionId);
        service.TransactionRemoved += (_, id) => events.Add("-" + id);
        return (service, handler, token, events);
    }

    [Fact]
    public async Task UpdateTransactionsAsync_AddsNewAndRemovesVanishedTransactionsWithTheBodyHash()
    {
        var server = new Server { Ids = new[] { "a", "b" } };
        var (service, handler, _, events) = Create(server);

        Assert.Equal(TmsApiError.None, await service.UpdateTransactionsAsync());
        Assert.Equal(new[] { "+a:a", "+b:b" }, events);
        // The first request is the id list, and it carries the fake token as a Bearer
        // authorization header.
        Assert.Equal("Bearer", handler.Requests[0].Request.Headers.Authorization!.Scheme);
        Assert.Equal("token-1", handler.Requests[0].Request.Headers.Authorization!.Parameter);
        // The stored hash is the lowercase hex SHA-512 of the body's UTF-8 bytes, exactly as the
        // server sent them.
        var expectedHash = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(TransactionJson("a")))).ToLowerInvariant();
        Assert.Equal(expectedHash, service.Transactions["a"].transactionHash);

        events.Clear();
        server.Ids = new[] { "b", "c" };
        Assert.Equal(TmsApiError.None, await service.UpdateTransactionsAsync());
        // a has left the list, so it is removed before c is added. b was already held and raises
        // no event.
        Assert.Equal(new[] { "-a", "+c:c" }, events);
        Assert.Equal(new[] { "b", "c" }, service.Transactions.Keys.OrderBy(k => k));
        // b was already held, so only the list and c were fetched this time.
        Assert.Equal(3 + 2, handler.Requests.Count);
    }

    [Fact]
    public async Task UpdateTransactionsAsync_ATokenServiceErrorNameClearsTheStore()
    {
        // Each token name is expected to give its own error, and the empty name is expected to
        // give NotSuccessful.
        var expected = new Dictionary<string, TmsApiError>
        {
            ["TimeDifference"] = TmsApiError.TimeDifference,
            ["InvalidGrant"] = TmsApiError.InvalidGrant,
            ["HttpRequest"] = TmsApiError.HttpRequest,
            ["Authentication"] = TmsApiError.Authentication,
            [""] = TmsApiError.NotSuccessful,
        };
        foreach (var (name, error) in expected)
        {
            // A fresh service for each name, first filled with a, so that the clearing can be
            // seen.
            var (service, handler, token, events) = Create(new Server { Ids = new[] { "a" } });
            await service.UpdateTransactionsAsync();
            var requestsBefore = handler.Requests.Count;

            // After the token fetch fails, no further request may be sent, and the held
            // transaction must be removed with a removed event.
            token.Token = name;
            Assert.Equal(error, await service.UpdateTransactionsAsync());
            Assert.Empty(service.Transactions);
            Assert.Equal(new[] { "+a:a", "-a" }, events);
            Assert.Equal(requestsBefore, handler.Requests.Count);
        }
    }

    [Fact]
    public async Task UpdateTransactionsAsync_HttpErrorsAndBadJsonGiveTheirError()
    {
        var server = new Server { Ids = new[] { "a" } };
        var (service, _, _, events) = Create(server);
        await service.UpdateTransactionsAsync();

        // A failed id list leaves the store as it was.
        server.ListStatus = HttpStatusCode.InternalServerError;
        // A non-success status on the id list gives HttpRequest, while unreadable or null list
        // JSON gives Deserialize. None of these removes a from the store.
        Assert.Equal(TmsApiError.HttpRequest, await service.UpdateTransactionsAsync());
        server.ListStatus = HttpStatusCode.OK;
        server.ListJson = "{not json";
        Assert.Equal(TmsApiError.Deserialize, await service.UpdateTransactionsAsync());
        server.ListJson = "null";
        Assert.Equal(TmsApiError.Deserialize, await service.UpdateTransactionsAsync());
        Assert.Equal(new[] { "a" }, service.Transactions.Keys);

        // A transaction that can't be read is skipped and reported; the others are still stored.
        server.ListJson = null;
        // a is already held and isn't fetched again, and bad gets a body that can't be parsed.
        server.Ids = new[] { "a", "bad", "c" };
        server.Bodies["bad"] = "[1,2";
        Assert.Equal(TmsApiError.Deserialize, await service.UpdateTransactionsAsync());
        // Events weren't cleared, so "+a:a" is left from the first refresh and only c was added
        // now.
        Assert.Equal(new[] { "+a:a", "+c:c" }, events);
        Assert.False(service.Transactions.ContainsKey("bad"));
    }

    [Fact]
    public async Task PostValidateTransactionAsync_PostsTheClientResponseAndMapsTheStatus()
    {
        var status = HttpStatusCode.OK;
        // The lambda reads status each time it runs, so changing the variable later changes the
        // next answer.
        var handler = new FakeHandler((_, _) => new HttpResponseMessage(status));
        var service = new TmsRestApiService(NullLogger<TmsRestApiService>.Instance, new FakeTokenService(), new FakeHttpClientService(handler), Options);
        var clientResponse = new ClientResponse { Response = new Response { EncryptedResponse = "enc", TransactionHash = "hash" }, Signature = "sig" };

        Assert.Equal(TmsApiError.None, await service.PostValidateTransactionAsync("t1", clientResponse));
        var (request, body) = handler.Requests.Single();
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("http://tms.test/api/transactions/t1/validate", request.RequestUri!.ToString());
        // The body is exactly the ClientResponse serialized with its declared property names: the
        // nested Response first, then Signature.
        Assert.Equal("{\"Response\":{\"EncryptedResponse\":\"enc\",\"TransactionHash\":\"hash\"},\"Signature\":\"sig\"}", body);

        status = HttpStatusCode.BadRequest;
        // A non-success status on the post gives NotSuccessful, whereas the same kind of failure
        // on the id list gives HttpRequest.
        Assert.Equal(TmsApiError.NotSuccessful, await service.PostValidateTransactionAsync("t1", clientResponse));
    }
}
