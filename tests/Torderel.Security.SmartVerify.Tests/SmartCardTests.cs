/*
 * Tests the smart card layer with self-signed certificates made on the fly and with fake host
 * messages. It covers CMS encryption and decryption through the current user's certificate store,
 * and CMS signing and verification. It also covers reading the user id and common name from a
 * certificate subject, turning host window messages into events, logging when the host library
 * can't be reached, and choosing key options by silent mode. Each test builds its own operations,
 * selector or host API object. The only state shared between tests is the certificate store, which
 * the round-trip test adds to and removes from around its decryption.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.SmartCard;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;

namespace Torderel.Security.SmartVerify.Tests;

public class SmartCardTests
{
    /// <summary>
    /// A no-op logger is enough here because these tests check results and exceptions rather than
    /// log output.
    /// </summary>
    private static readonly ILogger<SmartCardService> Logger = NullLogger<SmartCardService>.Instance;

    /// <summary>
    /// Makes a throwaway self-signed RSA certificate valid from one day before now to one day
    /// after, so small clock differences can't make it not yet valid. CreateSelfSigned returns it
    /// with the private key attached, which the signing and decryption tests need.
    /// </summary>
    private static X509Certificate2 MakeCertificate(string subject)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    [Fact]
    public void EncryptCms_DecryptCms_RoundTripWithTheCertificateInTheUserStore()
    {
        // A unique subject keeps this certificate apart from any certificate left in the user
        // store by an earlier run that stopped before removing it.
        using var certificate = MakeCertificate("CN=SmartCardTests Crypt " + Guid.NewGuid());
        using var operations = new SmartCardOperations(Logger);
        using var content = new TracelessArray<byte>("ebics password".ToBytesUtf8Decoded());

        // Encryption needs only the recipient's public key, so it succeeds before the certificate
        // is in any store. The OID chooses the content encryption algorithm handed to EncryptCms.
        byte[] cms = operations.EncryptCms(content, certificate, new Oid("2.16.840.1.101.3.4.1.42"));
        // This checks only that the plaintext doesn't appear verbatim when the blob is read as
        // UTF-8.
        Assert.DoesNotContain("ebics password", cms.ToStringUtf8Encoded());

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            // Decryption has to find the recipient's private key through the current user's
            // personal store. The certificate is therefore added just for the decryption and
            // removed in finally, even when the assertion fails.
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                using TracelessArray<byte> plain = operations.DecryptCms(cms);
                Assert.Equal("ebics password", plain.Values.ToStringUtf8Encoded());
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        // Without the recipient's key in reach, the recipient's failure comes through.
        Assert.ThrowsAny<CryptographicException>(() => operations.DecryptCms(cms));
    }

    [Fact]
    public void EncryptCms_RejectsMissingContentCertificateOrAlgorithm()
    {
        // A fixed subject is fine here because this certificate never enters a store.
        using var certificate = MakeCertificate("CN=SmartCardTests Args");
        using var operations = new SmartCardOperations(Logger);
        using var content = new TracelessArray<byte>(new byte[] { 1, 2, 3 });
        var oid = new Oid("2.16.840.1.101.3.4.1.42");

        // Null content, empty content, a null certificate and a null algorithm must each be
        // rejected. Assert.Throws needs exactly ArgumentException, so a subclass such as
        // ArgumentNullException would fail the test.
        Assert.Throws<ArgumentException>(() => operations.EncryptCms(null, certificate, oid));
        Assert.Throws<ArgumentException>(() => operations.EncryptCms(new TracelessArray<byte>(), certificate, oid));
        Assert.Throws<ArgumentException>(() => operations.EncryptCms(content, null, oid));
        Assert.Throws<ArgumentException>(() => operations.EncryptCms(content, certificate, null));
    }

    [Fact]
    public void SignCms_VerifyCms_RoundTripAndAChangedBlobFails()
    {
        using var certificate = MakeCertificate("CN=SmartCardTests Sign");
        using var operations = new SmartCardOperations(Logger);
        byte[] data = "{\"Answer\":\"confirm\"}".ToBytesUtf8Decoded();

        byte[] signed = operations.SignCms(data, certificate);
        // VerifyCms returns nothing, so this step passes only if it doesn't throw on the freshly
        // signed blob.
        operations.VerifyCms(signed);
        // Decoding the blob separately shows that the content is attached to the signature and
        // comes back byte for byte.
        var decoded = new SignedCms();
        decoded.Decode(signed);
        Assert.Equal(data, decoded.ContentInfo.Content);

        // The last byte belongs to the signature value.
        signed[^1] ^= 0xFF;
        // ThrowsAny accepts CryptographicException or any subclass, so the exact type raised for a
        // broken signature is left open.
        Assert.ThrowsAny<CryptographicException>(() => operations.VerifyCms(signed));
    }

    [Fact]
    public void CertificateSelector_ReadsUserIdAndCommonNameFromTheSubject()
    {
        // The selector is built with null, which is enough for reading subjects.
        using var selector = new CertificateSelector(null);
        using var card = MakeCertificate("CN=Erika Mustermann, SERIALNUMBER=00000000001234567890, O=Test Bank, C=DE");
        using var noSerial = MakeCertificate("O=Test Bank, C=DE");

        // The user id comes from the SERIALNUMBER attribute and the common name from CN. A subject
        // with neither attribute gives empty strings, not null.
        Assert.Equal("00000000001234567890", selector.GetUserId(card));
        Assert.Equal("Erika Mustermann", selector.GetCommonName(card));
        Assert.Equal(string.Empty, selector.GetUserId(noSerial));
        Assert.Equal(string.Empty, selector.GetCommonName(noSerial));
    }

    [Fact]
    public void SiPaHostApi_WndProc_TurnsHostMessagesIntoEvents()
    {
        var api = new SiPaHostApi(NullLogger<SiPaHostApi>.Instance);
        var events = new List<string>();
        api.KeyboardModeChanged += (_, mode) => events.Add(mode.ToString());
        api.SmartCardStateChanged += (_, state) => events.Add(state.ToString());

        // Send calls WndProc directly with a fresh handled flag and expects a zero result. It
        // returns the flag followed by the events raised, in order. For example, a keyboard mode
        // event and then a card state event give "True:ExternalPin,Inserted".
        string Send(int msg, nint wParam, nint lParam)
        {
            events.Clear();
            bool handled = false;
            Assert.Equal(IntPtr.Zero, api.WndProc(IntPtr.Zero, msg, wParam, lParam, ref handled));
            return handled + ":" + string.Join(",", events);
        }

        // Card events (1247): wParam 1 inserted, 3 changed, anything else removed; lParam 1 PIN pad.
        Assert.Equal("True:ExternalPin,Inserted", Send(1247, 1, 1));
        Assert.Equal("True:InternalPin,Inserted", Send(1247, 1, 0));
        Assert.Equal("True:InternalPin,Changed", Send(1247, 3, 0));
        // A wParam of 2 is neither 1 nor 3, so the card counts as removed, and the keyboard mode
        // is StateUnknown even though lParam is 1.
        Assert.Equal("True:StateUnknown,Removed", Send(1247, 2, 1));
        // Current state (1249) is mapped the same way.
        Assert.Equal("True:ExternalPin,Changed", Send(1249, 3, 1));
        Assert.Equal("True:InternalPin,Inserted", Send(1249, 1, 0));
        Assert.Equal("True:StateUnknown,Removed", Send(1249, 7, 0));
        // Goodbye (1150) ends the host session; other messages are left alone.
        Assert.Equal("True:StateUnknown,Terminated", Send(1150, 0, 0));
        // A message number that isn't mapped is not marked handled and raises no events.
        Assert.Equal("False:", Send(0x0010, 0, 0));
    }

    [Fact]
    public void SiPaHostApi_WithoutTheHostLibrary_LogsAndGoesOn()
    {
        var logger = new ListLogger();
        var api = new SiPaHostApi(logger);

        // No host library is loaded, so the enabling call and Dispose must each fail inside
        // SiPaHostApi and only log an error. The test would stop here if either one threw.
        api.SetWndHandlePtr(new IntPtr(0x1234));
        api.Dispose();

        Assert.Contains(logger.Errors, e => e.Contains("on enabling tracking"));
        Assert.Contains(logger.Errors, e => e.Contains("on disabling tracking"));
    }

    [Fact]
    public void CertificateApi_KeyOptionsFollowSilentMode()
    {
        // The container name, provider name, provider type and key spec should pass straight into
        // CspParameters. The test expects AT_SIGNATURE to come out as KeyNumber 2.
        var info = new KeyProviderInfo
        {
            KeyContainerName = "s;00000000001234567890",
            ProviderName = "Microsoft Base Smart Card Crypto Provider",
            ProviderType = 1,
            KeySpec = CertificateApi.KeyNumber.AT_SIGNATURE
        };

        // With silent mode on, NoPrompt is added so the provider shows no dialog. With it off,
        // only UseExistingKey is set, so an existing key must be opened and none is created.
        var silent = CertificateApi.GetCspParameters(info, SilentMode.On);
        Assert.Equal(CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt, silent.Flags);
        Assert.Equal((1, "Microsoft Base Smart Card Crypto Provider", "s;00000000001234567890", 2),
            (silent.ProviderType, silent.ProviderName, silent.KeyContainerName, silent.KeyNumber));
        Assert.Equal(CspProviderFlags.UseExistingKey, CertificateApi.GetCspParameters(info, SilentMode.Off).Flags);
        // A SilentMode value outside the defined ones must be rejected rather than treated as on
        // or off, for CSP parameters and CNG options alike.
        Assert.Throws<ArgumentException>(() => CertificateApi.GetCspParameters(info, (SilentMode)5));

        Assert.Equal(CngKeyOpenOptions.Silent, CertificateApi.GetCngKeyOpenOptions(info, SilentMode.On));
        Assert.Equal(CngKeyOpenOptions.None, CertificateApi.GetCngKeyOpenOptions(info, SilentMode.Off));
        Assert.Throws<ArgumentException>(() => CertificateApi.GetCngKeyOpenOptions(info, (SilentMode)5));
    }

    /// <summary>
    /// Keeps the formatted text of error-level entries only, so a test can search them for the
    /// messages SiPaHostApi logs when tracking fails.
    /// </summary>
    private sealed class ListLogger : ILogger<SiPaHostApi>
    {
        public List<string> Errors { get; } = new();

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel == LogLevel.Error)
            {
                Errors.Add(formatter(state, exception));
            }
        }
    }
}
