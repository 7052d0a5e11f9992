/*
 * Stand-in for the transaction server (TMS), its token server and the update feed, for running the
 * program where the real servers can't be had. It listens where --urls says; paths and data files
 * are in its appsettings.json. At start the TMS makes its own RSA key and self-signed certificate,
 * loads the pending transactions from the data file, sets their Timeout from the lifetime and
 * their PubCert to the certificate as PEM, and keeps the bytes it serves for each one, whose
 * SHA-512 the program sends back signed. Every TMS request needs a live token from the token server.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torderel.Security.SmartVerify.Stubs;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var config = app.Configuration;
var json = new JsonSerializerOptions { PropertyNamingPolicy = null, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
string DataFile(string key) => Path.Combine(AppContext.BaseDirectory, config[key]!);

#region Token server
var tokenServer = new TokenServer(app.Logger, config.GetValue("AuthenticationTokenServiceOptions:TokenLifetimeSeconds", 300));
app.MapPost(config["AuthenticationTokenServiceOptions:TokenEndpoint"]!, tokenServer.TokenAsync);
app.MapPost(config["AuthenticationTokenServiceOptions:RevocationEndpoint"]!, tokenServer.RevokeAsync);
#endregion

#region Update feed
app.MapGet(config["UpdateNotificationServiceOptions:UpdateUri"]!,
    () => Results.File(DataFile("UpdateNotificationServiceOptions:UpdateFile"), "application/json"));
#endregion

#region TMS
using var rsa = RSA.Create(2048);
using var certificate = new CertificateRequest("CN=SmartVerify stand-in TMS", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var pubCert = new ApplicationData(certificate.ExportCertificatePem());
var data = JsonSerializer.Deserialize<TransactionsFile>(File.ReadAllBytes(DataFile("TmsRestApiServiceOptions:TransactionsFile")), json)!;
var timeout = DateTimeOffset.Now.AddMinutes(data.LifetimeMinutes);
// Pending transactions: id to the exact bytes served for it.
var pending = new ConcurrentDictionary<string, byte[]>(data.Transactions.ToDictionary(
    t => t.TransactionData.TransactionId,
    t => JsonSerializer.SerializeToUtf8Bytes(t with { TransactionData = t.TransactionData with { Timeout = timeout }, ApplicationData = pubCert }, json)));

var tms = app.MapGroup("/" + config["TmsRestApiServiceOptions:TransactionRequestUri"]!.Trim('/'))
    .AddEndpointFilter((context, next) =>
        tokenServer.IsLive(context.HttpContext.Request) ? next(context) : ValueTask.FromResult<object?>(Results.Unauthorized()));
tms.MapGet("/", () => Results.Json(new TransactionIds(pending.Keys.ToList()), json));
tms.MapGet("/{id}", (string id) => pending.TryGetValue(id, out var body) ? Results.Bytes(body, "application/json") : Results.NotFound());
tms.MapPost("/{id}" + config["TmsRestApiServiceOptions:ValidateTransactionUri"], async (string id, HttpRequest request) =>
{
    if (!pending.TryGetValue(id, out var body)) return Results.NotFound();
    try
    {
        var clientResponse = (await JsonSerializer.DeserializeAsync<ClientResponse>(request.Body, json))!;
        var response = clientResponse.Response;
        // The program signs the Response's UTF-8 JSON, embedded in the CMS (not detached), with
        // the card's certificate, which is not trusted here: only the signature is checked.
        var signedCms = new SignedCms();
        signedCms.Decode(Convert.FromBase64String(clientResponse.Signature));
        signedCms.CheckSignature(true);
        if (JsonSerializer.Deserialize<Response>(signedCms.ContentInfo.Content, json) != response)
            return Refuse("the signed content is not the posted Response");
        if (!string.Equals(response.TransactionHash, Convert.ToHexString(SHA512.HashData(body)), StringComparison.OrdinalIgnoreCase))
            return Refuse("TransactionHash is not the SHA-512 of the served transaction");
        var envelopedCms = new EnvelopedCms();
        envelopedCms.Decode(Convert.FromBase64String(response.EncryptedResponse));
        envelopedCms.Decrypt(new X509Certificate2Collection(certificate));
        Console.WriteLine($"Transaction {id} answered: {Encoding.UTF8.GetString(envelopedCms.ContentInfo.Content)}");
        pending.TryRemove(id, out _);
        return Results.Ok();
    }
    catch (Exception e)
    {
        return Refuse(e.Message);
    }

    IResult Refuse(string reason)
    {
        app.Logger.LogWarning("Answer to transaction {Id} refused: {Reason}", id, reason);
        return Results.BadRequest();
    }
});
#endregion

app.Run();
