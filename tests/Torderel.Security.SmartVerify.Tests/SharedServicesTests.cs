/*
 * Checks the shared services against fakes, with no card reader, network or server. A real
 * SmartCardServiceAdapter runs over FakeSmartCardService and FakeInteractionTimeoutService, both
 * built by CreateAdapter; EbicsPasswordService then encrypts through that adapter, so its
 * passwords take the fake card's "cms:" form. The HTTP services get a FakeHandler that answers
 * through a function of the request and its body and records each request. A test changes that
 * function, or the fake card's answers, between calls to steer the next result. AppViewModelTests
 * reuses CreateAdapter and the two card fakes, which is why they are internal.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Web;
using IdentityModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;
using static Torderel.Security.SmartVerify.Tests.TmsRestApiServiceTests;
using SmartCardDto = Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard;

namespace Torderel.Security.SmartVerify.Tests;

public class SharedServicesTests
{
    private static ILogger<T> Log<T>() => NullLogger<T>.Instance;

    /// <summary>
    /// Turns a SecureString into a plain string through NetworkCredential, so assertions can
    /// compare PIN and password contents.
    /// </summary>
    private static string Read(SecureString text) => new NetworkCredential(string.Empty, text).Password;

    /// <summary>
    /// Makes a self-signed RSA certificate valid from a day ago to a day ahead, so clock checks
    /// pass. The certificate returned by CreateSelfSigned keeps the private key, which the token
    /// service needs for signing its assertion.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string name = "CN=Test User")
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    internal sealed class FakeSmartCardService : ISmartCardService
    {
        /// <summary>
        /// Called on each Authenticate, so a test can return a new response, or throw, per call.
        /// </summary>
        public Func<AuthenticateResponse> AuthenticateAnswer;
        public UserNameResponse UserNameAnswer = new(UserNameResponse.ErrorStateEnum.Successful, "Test User");
        /// <summary>
        /// The last PIN and certificate passed in, checked as the same instances the adapter
        /// received.
        /// </summary>
        public (SecureString Pin, X509Certificate2 Certificate) AuthenticateArgs;
        public int EncryptPasswordCalls;

        public bool IsSiPaAvailable => true;

        public UserNameResponse GetUserName() => UserNameAnswer;

        public EncryptPasswordResponse EncryptPassword(SecureString password)
        {
            EncryptPasswordCalls++;
            // The fake "encryption" is the UTF-8 of "cms:" plus the password; DecryptPassword
            // strips that prefix again. For "second", the stored value is the Base64 of
            // "cms:second".
            return new(EncryptPasswordResponse.ErrorStateEnum.Successful, Encoding.UTF8.GetBytes("cms:" + Read(password)));
        }

        public DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms) =>
            new(DecryptPasswordResponse.ErrorStateEnum.Successful, Encoding.UTF8.GetString(encryptedPasswordCms)["cms:".Length..].ToSecureString());

        /// <summary>
        /// Encrypt, Sign and Verify throw, so any test that reaches them by mistake fails.
        /// </summary>
        public EncryptResponse Encrypt(SecureString text, string pubCert) => throw new NotSupportedException();
        public SignResponse Sign(byte[] dataToSign) => throw new NotSupportedException();
        public VerifyResponse Verify(SignResponse signResponse) => throw new NotSupportedException();

        public AuthenticateResponse Authenticate(SecureString pin, X509Certificate2 certificate = null)
        {
            AuthenticateArgs = (pin, certificate);
            return AuthenticateAnswer();
        }

        public event EventHandler<SmartCardState> SmartCardStateChanged;
        public event EventHandler<KeyboardMode> KeyboardModeChanged;
        /// <summary>
        /// Lets a test raise a card-state or keyboard-mode change as the real card service would.
        /// </summary>
        public void Raise(SmartCardState state) => SmartCardStateChanged?.Invoke(this, state);
        public void Raise(KeyboardMode mode) => KeyboardModeChanged?.Invoke(this, mode);
        public void Dispose() { }
    }

    internal sealed class FakeInteractionTimeoutService : IInteractionTimeoutService
    {
        /// <summary>
        /// Counts timer starts; one per successful sign-in is expected.
        /// </summary>
        public int Starts;

        public bool IsTimedOut { get; private set; }
        public event EventHandler<bool> IsTimedOutChanged;
        public void NotifyAnUserInteraction() { }
        public void StartTimeoutTimer() => Starts++;
        /// <summary>
        /// Sets IsTimedOut to true and passes that same value to the handlers in one expression.
        /// </summary>
        public void TimeOut() => IsTimedOutChanged?.Invoke(this, IsTimedOut = true);
    }

    /// <summary>
    /// Returns the original certificate as well, so tests can compare serial numbers against the
    /// copies the fake card hands out.
    /// </summary>
    internal static (SmartCardServiceAdapter Adapter, FakeSmartCardService Card, FakeInteractionTimeoutService Timeout, X509Certificate2 Certificate) CreateAdapter()
    {
        var certificate = CreateCertificate();
        var card = new FakeSmartCardService
        {
            // A new instance per login, as the adapter disposes it on sign-out.
            AuthenticateAnswer = () => new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Successful, true, null, new X509Certificate2(certificate)),
        };
        var timeout = new FakeInteractionTimeoutService();
        return (new SmartCardServiceAdapter(Log<SmartCardServiceAdapter>(), card, timeout), card, timeout, certificate);
    }

    [Fact]
    public async Task SmartCardServiceAdapter_AuthenticateAsyncMapsTheCardsAnswer()
    {
        var (adapter, card, timeout, certificate) = CreateAdapter();
        using var pin = "1234".ToSecureString();

        var result = await adapter.AuthenticateAsync(pin, certificate);
        Assert.Equal(AuthenticateResult.ErrorStateEnum.Successful, result.ErrorState);
        // The adapter forwards the PIN and certificate unchanged.
        Assert.Equal((pin, certificate), card.AuthenticateArgs);
        Assert.True(adapter.IsAuthenticated);
        Assert.Equal(("Test User", certificate.SerialNumber), (adapter.UserName, adapter.SerialNumber));
        Assert.Equal(1, timeout.Starts);

        // An inactivity timeout signs out.
        timeout.TimeOut();
        Assert.False(adapter.IsAuthenticated);
        Assert.Equal(string.Empty, adapter.UserName);

        // The card itself still authenticates, but a failed user-name read makes the whole sign-in
        // fail with UserNameFailure and leaves the adapter signed out.
        card.UserNameAnswer = new UserNameResponse(UserNameResponse.ErrorStateEnum.Exception, string.Empty);
        Assert.Equal(AuthenticateResult.ErrorStateEnum.UserNameFailure, (await adapter.AuthenticateAsync(pin, null)).ErrorState);
        Assert.False(adapter.IsAuthenticated);

        card.AuthenticateAnswer = () => new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.WrongKeyContainerName, false);
        Assert.Equal(AuthenticateResult.ErrorStateEnum.WrongKeyContainerName, (await adapter.AuthenticateAsync(pin, null)).ErrorState);

        // The exception carried by the card's answer becomes the result's Message.
        card.AuthenticateAnswer = () => new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, new InvalidOperationException("reader gone"));
        var exceptionResult = await adapter.AuthenticateAsync(pin, null);
        Assert.Equal(AuthenticateResult.ErrorStateEnum.Exception, exceptionResult.ErrorState);
        Assert.Equal("reader gone", exceptionResult.Message);
        Assert.False(adapter.IsAuthenticated);
    }

    [Fact]
    public async Task SmartCardServiceAdapter_CardAndKeyboardStatesSignOutAndSetTheFlags()
    {
        var (adapter, card, _, _) = CreateAdapter();
        using var pin = "1234".ToSecureString();
        // Rows run in order, so the expected flags also reflect earlier rows: after Terminated
        // leaves IsSmartCardInserted false, the keyboard rows still expect false. Only Inserted
        // and Changed set it to true, and only ExternalPin sets the key-pad flag.
        var cases = new (Action Raise, bool Inserted, bool KeyPad)[]
        {
            (() => card.Raise(SmartCardState.Inserted), true, false),
            (() => card.Raise(SmartCardState.Removed), false, false),
            (() => card.Raise(SmartCardState.Changed), true, false),
            (() => card.Raise(SmartCardState.Terminated), false, false),
            (() => card.Raise(KeyboardMode.ExternalPin), false, true),
            (() => card.Raise(KeyboardMode.InternalPin), false, false),
            (() => card.Raise(KeyboardMode.StateUnknown), false, false),
        };
        foreach (var (raise, inserted, keyPad) in cases)
        {
            // Each row signs in again first, because the previous row's event signed the adapter
            // out.
            await adapter.AuthenticateAsync(pin, null);
            Assert.True(adapter.IsAuthenticated);

            raise();
            Assert.False(adapter.IsAuthenticated);
            Assert.Null(adapter.Certificate);
            Assert.Equal(inserted, adapter.IsSmartCardInserted);
            Assert.Equal(keyPad, adapter.IsKeyPadReader);
        }
    }

    [Fact]
    public async Task EbicsPasswordService_SavesGetsAndDeletesThroughTheAdapter()
    {
        var (adapter, card, _, certificate) = CreateAdapter();
        // The adapter must be signed in so the passwords can be stored under the certificate's
        // serial number.
        await adapter.AuthenticateAsync(null, null);
        var settings = new UserSettingsService(Log<UserSettingsService>(), Options.Create(new UserSettingsServiceOptions { FileName = "unused.json" }));
        var service = new EbicsPasswordService(Log<EbicsPasswordService>(), settings, adapter);

        await service.SavePasswordAsync("E1", "Key one", "first".ToSecureString());
        // Saving the same EBICS id again replaces the entry; Assert.Single below would fail on a
        // duplicate.
        await service.SavePasswordAsync("E1", "Key one", "second".ToSecureString());
        var stored = Assert.Single(settings.SmartCards[certificate.SerialNumber].Passwords.EbicsPasswords);
        Assert.Equal(("E1", "Key one"), (stored.EbicsId, stored.EbicsName));
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("cms:second")), stored.EncryptedPassword);

        var encrypted = await service.GetEncryptedPasswordAsync("E1");
        Assert.Equal(stored.EncryptedPassword, encrypted);
        Assert.Equal("second", Read(await service.DecryptPasswordAsync(encrypted)));
        // An unknown id gives an empty string, not null.
        Assert.Equal(string.Empty, await service.GetEncryptedPasswordAsync("E2"));

        await service.DeletePasswordAsync("E1");
        Assert.Equal(string.Empty, await service.GetEncryptedPasswordAsync("E1"));

        // A blank password is never handed to the card.
        Assert.Equal(string.Empty, await adapter.EncryptPasswordAsync(" \t".ToSecureString()));
        Assert.Equal(2, card.EncryptPasswordCalls);
    }

    [Fact]
    public async Task UserSettingsService_SavesAndLoadsCardsLoggingAndProxy()
    {
        // A fresh folder per run, so an earlier run's file cannot be loaded. The file sits in a
        // "sub" folder that does not exist yet, so the save has to create the path.
        var folder = Path.Combine(Path.GetTempPath(), "sh-settings-" + Guid.NewGuid().ToString("N"));
        var options = Options.Create(new UserSettingsServiceOptions { FileName = Path.Combine(folder, "sub", "settings.json") });
        try
        {
            var first = new UserSettingsService(Log<UserSettingsService>(), options);
            // No file yet: loading keeps empty settings.
            await first.LoadAsync();
            Assert.Empty(first.SmartCards);

            first.SmartCards["42"] = new SmartCardDto { SerialNumber = "42", Passwords = new Passwords { EbicsPasswords = { new EbicsPassword { EbicsId = "E1", EbicsName = "Key", EncryptedPassword = "CMS" } } } };
            first.LoggingSettings.LogLevel["Default"] = "Warning";
            first.ProxySettings = new SecureProxySettings { UseProxy = true, Hostname = "proxy.test", Port = 8080, UserName = "user", UserPassword = "pw".ToSecureString(), BypassOnLocal = true };
            await first.SaveAsync();

            var second = new UserSettingsService(Log<UserSettingsService>(), options);
            await second.LoadAsync();
            var saved = Assert.Single(second.SmartCards["42"].Passwords.EbicsPasswords);
            Assert.Equal(("E1", "Key", "CMS"), (saved.EbicsId, saved.EbicsName, saved.EncryptedPassword));
            Assert.Equal("Warning", second.LoggingSettings.LogLevel["Default"]);
            var proxy = second.ProxySettings;
            Assert.Equal((true, "proxy.test", 8080, "user", true), (proxy.UseProxy, proxy.Hostname, proxy.Port, proxy.UserName, proxy.BypassOnLocal));
            // DPAPI protects the password on Windows only; elsewhere it is saved empty.
            Assert.Equal(OperatingSystem.IsWindows() ? "pw" : string.Empty, Read(proxy.UserPassword));
        }
        finally
        {
            // Removes the folder and everything in it, even when an assertion failed.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task UpdateNotificationService_ReadsTheFeedAndGivesNullOnErrors()
    {
        var answer = Answer(HttpStatusCode.OK, "{\"ApplicationVersion\":\"1.2.3.4\",\"UpdateText\":\"New version\",\"DownloadLink\":\"https://download.test/setup.exe\"}");
        // The lambda reads the variable answer on each request, so reassigning it below changes
        // what the next call gets.
        var handler = new FakeHandler((_, _) => answer);
        var options = Options.Create(new UpdateNotificationServiceOptions { AutoUpdate = true, UpdateUri = "http://update.test/update.json" });
        var service = new UpdateNotificationService(Log<UpdateNotificationService>(), options, new FakeHttpClientService(handler));

        Assert.True(service.IsUpdateCheckEnabled);
        var notification = await service.TryGetApplicationUpdateNotificationAsync();
        Assert.Equal(new Version(1, 2, 3, 4), notification.FileVersion);
        Assert.Equal("New version", notification.UpdateText);
        Assert.Equal(new Uri("https://download.test/setup.exe"), notification.DownloadLink);

        // Truncated JSON and a 404 both give null rather than an exception.
        answer = Answer(HttpStatusCode.OK, "{\"ApplicationVersion\":");
        Assert.Null(await service.TryGetApplicationUpdateNotificationAsync());
        answer = Answer(HttpStatusCode.NotFound, string.Empty);
        Assert.Null(await service.TryGetApplicationUpdateNotificationAsync());
    }

    [Fact]
    public async Task AuthenticationTokenService_SendsASignedAssertionAndReusesTheToken()
    {
        using var certificate = CreateCertificate();
        var issued = 0;
        var handler = new FakeHandler((request, body) =>
        {
            var form = HttpUtility.ParseQueryString(body);
            // Revocation requests get a plain 200; only token requests are checked below.
            if (request.RequestUri!.AbsolutePath == "/connect/revocation")
            {
                return new HttpResponseMessage(HttpStatusCode.OK);
            }

            Assert.Equal("client_credentials", form["grant_type"]);
            Assert.Equal("urn:ietf:params:oauth:client-assertion-type:jwt-bearer", form["client_assertion_type"]);
            Assert.Equal(("smartverify", "transactions"), (form["client_id"], form["scope"]));
            var parts = form["client_assertion"]!.Split('.');
            using var header = JsonDocument.Parse(Base64Url.Decode(parts[0]));
            using var claims = JsonDocument.Parse(Base64Url.Decode(parts[1]));
            using var sent = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(header.RootElement.GetProperty("x5c")[0].GetString()!));
            Assert.True(sent.GetRSAPublicKey()!.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            var claim = (string name) => claims.RootElement.GetProperty(name);
            Assert.Equal(("smartverify", "smartverify", "http://auth.test/connect/token"), (claim("iss").GetString(), claim("sub").GetString(), claim("aud").GetString()));
            // exp must lie between one and ten minutes ahead of now.
            Assert.InRange(claim("exp").GetInt64() - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 60, 600);
            // ++issued numbers the tokens, so a reused token shows as the same number.
            return Answer(HttpStatusCode.OK, "{\"access_token\":\"token-" + ++issued + "\",\"token_type\":\"Bearer\",\"expires_in\":300}");
        });
        var service = CreateTokenService(handler);

        service.SetCertificate(certificate);
        Assert.Equal("token-1", await service.GetAccessTokenAsync());
        // Setting the same certificate again keeps the cached token: only one request is made.
        service.SetCertificate(certificate);
        Assert.Equal("token-1", await service.GetAccessTokenAsync());
        Assert.Single(handler.Requests);

        // Another card's certificate needs its own token.
        using var other = CreateCertificate("CN=Other User");
        service.SetCertificate(other);
        Assert.Equal("token-2", await service.GetAccessTokenAsync());

        // Revocation forgets the token, so the next call asks for a new one.
        Assert.True(await service.RevokeTokensAsync());
        // The revocation sends the current token, token-2, in the form's token field.
        Assert.Equal("token-2", HttpUtility.ParseQueryString(handler.Requests[^1].Body)["token"]);
        // A second revocation has no token left to revoke and returns false.
        Assert.False(await service.RevokeTokensAsync());
        Assert.Equal("token-3", await service.GetAccessTokenAsync());
    }

    [Fact]
    public async Task AuthenticationTokenService_ReturnsTheErrorNames()
    {
        using var certificate = CreateCertificate();
        Func<HttpResponseMessage> answer = null;
        var service = CreateTokenService(new FakeHandler((_, _) => answer()));
        // Before any certificate is set, the error name "Authentication" comes back in place of a
        // token.
        Assert.Equal("Authentication", await service.GetAccessTokenAsync());

        service.SetCertificate(certificate);
        answer = () => throw new HttpRequestException("refused");
        Assert.Equal("HttpRequest", await service.GetAccessTokenAsync());
        answer = () => Answer(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}");
        Assert.Equal("InvalidGrant", await service.GetAccessTokenAsync());
        answer = () =>
        {
            var response = Answer(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}");
            // A server Date an hour off turns an invalid_grant answer into "TimeDifference", so
            // the service compares the response's Date header with the local clock.
            response.Headers.Date = DateTimeOffset.UtcNow.AddHours(1);
            return response;
        };
        Assert.Equal("TimeDifference", await service.GetAccessTokenAsync());
        // A 401 with invalid_client maps to "Authentication", like having no certificate.
        answer = () => Answer(HttpStatusCode.Unauthorized, "{\"error\":\"invalid_client\"}");
        Assert.Equal("Authentication", await service.GetAccessTokenAsync());
    }

    /// <summary>
    /// The audience checked at 717 is this TokenEndpoint; the revocation path matches the check at
    /// 703.
    /// </summary>
    private static AuthenticationTokenService CreateTokenService(HttpMessageHandler handler) =>
        new(Log<AuthenticationTokenService>(), new FakeHttpClientService(handler), Options.Create(new AuthenticationTokenServiceOptions
        {
            TokenEndpoint = "http://auth.test/connect/token",
            RevocationEndpoint = "http://auth.test/connect/revocation",
            ClientId = "smartverify",
            Scope = "transactions",
        }));

    [Fact]
    public void HttpClientService_SetProxyRebuildsTheClientPerMode()
    {
        var service = new HttpClientService(Log<HttpClientService>());
        // HttpClient keeps its handler in HttpMessageInvoker's private _handler field. Reading it
        // by reflection shows which handler SetProxy installed, and depends on that runtime
        // detail.
        var handlerField = typeof(HttpMessageInvoker).GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance)!;
        HttpClientHandler Handler() => (HttpClientHandler)handlerField.GetValue(service.HttpClient);
        Assert.False(Handler().UseProxy);
        // Set before the rebuild, to show that SetProxy carries the default headers over to the
        // new client.
        service.HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "token");

        service.SetProxy(ProxyMode.SystemProxy, false, null, 0, null, null);
        Assert.True(Handler().UseProxy);
        Assert.Equal("token", service.HttpClient.DefaultRequestHeaders.Authorization?.Parameter);
        // SystemProxy turns UseProxy on but leaves Proxy null, so the handler falls back to the
        // system's proxy.
        Assert.Null(Handler().Proxy);

        // NoProxy ignores the host and port it is given.
        service.SetProxy(ProxyMode.NoProxy, false, "proxy.test", 8080, null, null);
        Assert.False(Handler().UseProxy);

        service.SetProxy(ProxyMode.CustomProxy, true, "proxy.test", 8080, "user", "secret".ToSecureString());
        Assert.True(Handler().UseProxy);
        var proxy = Assert.IsType<WebProxy>(Handler().Proxy);
        Assert.Equal(new Uri("http://proxy.test:8080/"), proxy.Address);
        Assert.True(proxy.BypassProxyOnLocal);
        var credential = Assert.IsType<NetworkCredential>(proxy.Credentials);
        Assert.Equal(("user", "secret"), (credential.UserName, credential.Password));

        // A whitespace user name leaves the proxy without credentials, even when a password is
        // given.
        service.SetProxy(ProxyMode.CustomProxy, false, "proxy.test", 8080, " ", "secret".ToSecureString());
        Assert.Null(((WebProxy)Handler().Proxy).Credentials);
    }
}
