/*
 * Gets the access token for the transaction server from the token server by the OAuth 2.0
 * client-credentials grant, the client authenticated by a signed client assertion (RFC 7523): an
 * RS256 JWT whose x5c header carries the certificate set by SetCertificate and which that
 * certificate's private key signs. The token is held and handed out again until it expires.
 * Failures are returned in place of the token as the name of the TmsApiError that
 * TmsRestApiService checks: HttpRequest, InvalidGrant, TimeDifference or Authentication.
 * RevokeTokensAsync revokes the held token (RFC 7009) and forgets it.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using IdentityModel;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    /// <summary>
    /// Provides the access token of the signed-in smart card's certificate.
    /// </summary>
    public class AuthenticationTokenService : IAuthenticationTokenService
    {
        /// <summary>
        /// Lifetime of a client assertion; a server clock further off than this gives TimeDifference.
        /// </summary>
        private static readonly TimeSpan AssertionLifetime = TimeSpan.FromMinutes(5);

        private readonly ILogger<AuthenticationTokenService> logger;
        private readonly IHttpClientService httpClientService;
        private readonly IOptions<AuthenticationTokenServiceOptions> options;

        private X509Certificate2 certificate;
        private string accessToken;
        private DateTime accessTokenValidTo;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AuthenticationTokenService"/> class.
        /// </summary>
        /// <param name="logger">The logging interface.</param>
        /// <param name="httpClientService">Gives the HttpClient the requests are sent on.</param>
        /// <param name="options">Token server settings.</param>
        public AuthenticationTokenService(ILogger<AuthenticationTokenService> logger, IHttpClientService httpClientService, IOptions<AuthenticationTokenServiceOptions> options)
        {
            this.logger = logger;
            this.httpClientService = httpClientService;
            this.options = options;
        }
        #endregion

        #region IAuthenticationTokenService Members
        /// <summary>
        /// Returns the held token while it is valid, else requests a new one.
        /// </summary>
        /// <returns>The access token, or the name of a TmsApiError.</returns>
        public async Task<string> GetAccessTokenAsync()
        {
            logger.LogInformation(nameof(GetAccessTokenAsync));

            if (certificate == null)
            {
                logger.LogWarning("No certificate to authenticate with.");
                return TmsApiError.Authentication.ToString();
            }

            if (!string.IsNullOrEmpty(accessToken) && DateTime.UtcNow < accessTokenValidTo)
            {
                return accessToken;
            }

            string clientAssertion;
            try
            {
                clientAssertion = CreateClientAssertion();
            }
            catch (CryptographicException ex)
            {
                logger.LogError(ex, "The client assertion could not be signed.");
                return TmsApiError.Authentication.ToString();
            }

            var response = await httpClientService.HttpClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
            {
                Address = options.Value.TokenEndpoint,
                ClientId = options.Value.ClientId,
                Scope = options.Value.Scope,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                ClientAssertion = new ClientAssertion
                {
                    Type = OidcConstants.ClientAssertionTypes.JwtBearer,
                    Value = clientAssertion,
                },
            }).ConfigureAwait(true);

            if (!response.IsError)
            {
                accessToken = response.AccessToken;
                accessTokenValidTo = DateTime.UtcNow.AddSeconds(response.ExpiresIn);
                logger.LogInformation("Access token received, expires in {0} s.", response.ExpiresIn);
                return accessToken;
            }

            accessToken = null;
            logger.LogWarning("Token request failed. ErrorType: {0} Error: {1} Description: {2}", response.ErrorType, response.Error, response.ErrorDescription);
            if (response.ErrorType == ResponseErrorType.Exception)
            {
                return TmsApiError.HttpRequest.ToString();
            }

            if (response.Error == OidcConstants.TokenErrors.InvalidGrant)
            {
                // A server clock further off than the assertion's lifetime makes the assertion
                // invalid there however it is signed.
                var serverDate = response.HttpResponse?.Headers.Date;
                if (serverDate.HasValue && (serverDate.Value - DateTimeOffset.UtcNow).Duration() > AssertionLifetime)
                {
                    return TmsApiError.TimeDifference.ToString();
                }

                return TmsApiError.InvalidGrant.ToString();
            }

            return TmsApiError.Authentication.ToString();
        }

        /// <summary>
        /// Keeps the certificate to authenticate with; a token got with another certificate is
        /// dropped.
        /// </summary>
        /// <param name="x509Certificate2">The certificate with the private key to sign with.</param>
        public void SetCertificate(X509Certificate2 x509Certificate2)
        {
            logger.LogInformation(nameof(SetCertificate));

            if (!Equals(certificate, x509Certificate2))
            {
                accessToken = null;
            }

            certificate = x509Certificate2;
        }

        /// <summary>
        /// Revokes the held token at the revocation endpoint and forgets it.
        /// </summary>
        /// <returns>true when the server accepted the revocation.</returns>
        public async Task<bool> RevokeTokensAsync()
        {
            logger.LogInformation(nameof(RevokeTokensAsync));

            var token = accessToken;
            accessToken = null;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            var response = await httpClientService.HttpClient.RevokeTokenAsync(new TokenRevocationRequest
            {
                Address = options.Value.RevocationEndpoint,
                ClientId = options.Value.ClientId,
                ClientCredentialStyle = ClientCredentialStyle.PostBody,
                Token = token,
                TokenTypeHint = OidcConstants.TokenTypes.AccessToken,
            }).ConfigureAwait(true);

            if (response.IsError)
            {
                logger.LogWarning("Token revocation failed. ErrorType: {0} Error: {1}", response.ErrorType, response.Error);
            }

            return !response.IsError;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds the RS256 JWT: header with the certificate in x5c, claims iss and sub (client id),
        /// aud (token endpoint), jti, iat, nbf and exp, signed with the certificate's RSA key.
        /// </summary>
        private string CreateClientAssertion()
        {
            var now = DateTimeOffset.UtcNow;
            var header = new { alg = "RS256", typ = "JWT", x5c = new[] { Convert.ToBase64String(certificate.RawData) } };
            var claims = new
            {
                iss = options.Value.ClientId,
                sub = options.Value.ClientId,
                aud = options.Value.TokenEndpoint,
                jti = Guid.NewGuid().ToString("N"),
                iat = now.ToUnixTimeSeconds(),
                nbf = now.ToUnixTimeSeconds(),
                exp = now.Add(AssertionLifetime).ToUnixTimeSeconds(),
            };

            var signingInput = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
            using var rsa = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
            var signature = rsa.SignData(System.Text.Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            return signingInput + "." + Base64Url.Encode(signature);
        }
        #endregion
    }
}
