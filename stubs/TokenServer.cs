/*
 * Stand-in for the token server: the OAuth 2.0 client-credentials grant with a signed client
 * assertion (RFC 7523) at the token endpoint, and token revocation (RFC 7009). The assertion is an
 * RS256 JWT whose x5c header holds the client's certificate; its signature is verified with that
 * certificate's public key, its aud must be the token endpoint's own URL, and exp and nbf are
 * checked against this clock. Tokens are random and opaque and live in memory until they expire
 * or are revoked.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Torderel.Security.SmartVerify.Stubs;

public sealed class TokenServer(ILogger logger, int lifetimeSeconds)
{
    private const string AssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(1);
    /// <summary>Issued tokens and when they expire.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> tokens = new();

    /// <summary>True when the request carries a bearer token issued here, not revoked and not expired.</summary>
    public bool IsLive(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && tokens.TryGetValue(header[7..].Trim(), out var expires)
            && expires > DateTimeOffset.UtcNow;
    }

    public async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request");
        var form = await request.ReadFormAsync();
        if (form["grant_type"] != "client_credentials") return Error("invalid_request");
        if (form["client_assertion_type"] != AssertionType || string.IsNullOrEmpty(form["client_assertion"])) return Error("invalid_client");

        var failure = CheckAssertion(form["client_assertion"]!, $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}");
        if (failure != null)
        {
            logger.LogWarning("Token request refused: {Reason}", failure);
            return Error("invalid_grant");
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = DateTimeOffset.UtcNow.AddSeconds(lifetimeSeconds);
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetimeSeconds });
    }

    public async Task<IResult> RevokeAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return Error("invalid_request");
        var form = await request.ReadFormAsync();
        tokens.TryRemove(form["token"].ToString(), out _);
        return Results.Ok();
    }

    /// <summary>Returns why the assertion fails, or null when it holds.</summary>
    private static string? CheckAssertion(string assertion, string audience)
    {
        try
        {
            var parts = assertion.Split('.');
            if (parts.Length != 3) return "not a JWT";
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (header.RootElement.GetProperty("alg").GetString() != "RS256") return "alg is not RS256";

            var der = Convert.FromBase64String(header.RootElement.GetProperty("x5c")[0].GetString()!);
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            using var rsa = certificate.GetRSAPublicKey();
            if (rsa == null
             || !rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return "signature does not verify with the x5c certificate";

            var claims = payload.RootElement;
            var aud = claims.GetProperty("aud");
            if (aud.ValueKind == JsonValueKind.Array ? !aud.EnumerateArray().Any(a => a.GetString() == audience) : aud.GetString() != audience)
                return "aud is not " + audience;
            var now = DateTimeOffset.UtcNow;
            if (DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("exp").GetInt64()) < now - ClockSkew) return "expired";
            if (claims.TryGetProperty("nbf", out var nbf) && DateTimeOffset.FromUnixTimeSeconds(nbf.GetInt64()) > now + ClockSkew)
                return "not yet valid";
            return null;
        }
        catch (Exception e)
        {
            return "malformed assertion: " + e.Message;
        }
    }

    private static IResult Error(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);
}
