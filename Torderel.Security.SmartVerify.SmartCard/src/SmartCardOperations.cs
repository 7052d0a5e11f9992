/*
 * Wraps the .NET CMS and RSA APIs for work with smart-card certificates. It encrypts content for
 * one recipient certificate and decrypts with whichever recipient entry can be opened. It signs
 * with the content embedded and checks signatures. It proves possession of the authentication key
 * by signing and then verifying a fixed byte pattern. Each method builds its objects fresh and
 * shares nothing with the others; the instance holds only the logger and a disposed flag.
 */
using Torderel.Security.SmartVerify.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard
{
    /// <summary>
    /// Kryptografische Funktionen für die Arbeit mit der Smartcard.
    /// </summary>
    internal class SmartCardOperations : IDisposable
    {
        private readonly ILogger<SmartCardService> logger;

        /// <summary>
        /// Gibt an, ob schon die Dispose-Methode aufgerufen wurde.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Inistialisiert eine neue Instanz der Klasse <see cref="SmartCardOperations"/>.
        /// </summary>
        public SmartCardOperations(ILogger<SmartCardService> logger)
        {
            this.logger = logger;
            this.logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Destructor of class SmartCardOperations.
        /// </summary>
        ~SmartCardOperations()
        {
            // Reached only when Dispose was never called, since Dispose suppresses finalization.
            this.Dispose(false);
        }

        #region Public methods

        public byte[] EncryptCms(TracelessArray<byte> content, X509Certificate2 cryptCertificate, Oid oidToUse)
        {
            // Returns a DER-encoded EnvelopedCms: the content is encrypted with the symmetric
            // algorithm named by oidToUse, and its key is wrapped for the single recipient in
            // cryptCertificate. Null or empty content, a null certificate or a null OID throw
            // ArgumentException before any crypto work.
            if ((content == null) || (content.Length == 0))
            {
                throw new ArgumentException("kein Passwort vorhanden");
            }

            if (cryptCertificate == null)
            {
                throw new ArgumentException("Kein Verschlüsselungszertifikat gefunden");
            }

            if (oidToUse == null)
            {
                throw new ArgumentException("Kein symmetrischer Verschlüsselungsalgorithmus angegeben");
            }

            // Only the certificate's public key is used, so building the envelope needs no access
            // to the card.
            var recipient = new CmsRecipient(cryptCertificate);
            var contentInfo = new ContentInfo(content.Values);
            var algorithmIdentifier = new AlgorithmIdentifier(oidToUse);
            var envelopedCms = new EnvelopedCms(contentInfo, algorithmIdentifier);
            envelopedCms.Encrypt(recipient);
            return envelopedCms.Encode();
        }

        public TracelessArray<byte> DecryptCms(byte[] encryptedEnvelopedCms)
        {
            // Reverses EncryptCms by decoding the envelope and returning the plaintext. It throws
            // when no recipient entry can be opened with a private key reachable through the
            // certificate stores.
            if ((encryptedEnvelopedCms == null) || (encryptedEnvelopedCms.Length == 0))
            {
                throw new ArgumentNullException("encryptedEnvelopedCms");
            }

            var envelopedCms = new EnvelopedCms();
            envelopedCms.Decode(encryptedEnvelopedCms);
            var count = envelopedCms.RecipientInfos.Count;
            if (count == 0)
            {
                throw new ArgumentException("no recipients for decryption of enveloped cms available");
            }

            Exception? retEx = null;
            // Tries each recipient entry in order and stops at the first one that decrypts.
            // Example: with three entries where the first throws and the second succeeds, retEx is
            // reset to null and the loop breaks. If all three throw, the third exception is
            // rethrown.
            for (int index = 0; index < count; ++index)
            {
                try
                {
                    envelopedCms.Decrypt(envelopedCms.RecipientInfos[index]);
                    retEx = null;
                }
                catch (Exception ex)
                {
                    retEx = ex;
                    continue;
                }

                break;
            }

            if (retEx != null)
            {
                throw retEx;
            }

            // The plaintext buffer is pinned so the garbage collector cannot relocate it, and the
            // pinned handle goes into TracelessArray together with the buffer.
            return new TracelessArray<byte>(envelopedCms.ContentInfo.Content, GCHandle.Alloc(envelopedCms.ContentInfo.Content, GCHandleType.Pinned));
        }

        public byte[] SignCms(byte[] content, X509Certificate2 certificate)
        {
            // Returns a DER-encoded SignedCms that embeds the content, since detached is false. It
            // carries one signature made with the certificate's private key, with the signer
            // identified by issuer and serial number.
            var cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
            cmsSigner.Certificate = certificate;
            // The digest algorithm is fixed by this OID, whatever the certificate.
            cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.3");

            var signedCms = new SignedCms(new ContentInfo(content), false);
            // With silent set to false, the platform may show a PIN or consent prompt for a card
            // key instead of failing.
            signedCms.ComputeSignature(cmsSigner, false);
            return signedCms.Encode();
        }

        public void VerifyCms(byte[] signatureResult)
        {
            // Decodes a SignedCms with embedded content and checks only its signature, not the
            // certificate chain. Since nothing is returned, a failed check surfaces only as an
            // exception.
            var signedCms = new SignedCms();
            signedCms.Decode(signatureResult);
            signedCms.CheckSignature(true);
        }

        /// <summary>
        /// Eine authentisierende Signatur der Konstanten {0x01, 0x02, 0x01, 0x02, 0x01, 0x02, 0x01, 0x02} mit dem Authentisierungsschlüssel der aktuellen Smart Card wird berechnet und mit dem aktuellen Authentisierungszertifikat verifiziert.
        /// </summary>
        /// <param name="pin">Passwort, falls Authentisierungsschlüssel passwortgeschützt sein sollte.</param>
        /// <returns>Ergebnis der Überprüfung</returns>
        public bool Authentication(X509Certificate2 authCert, SecureString pin)
        {
            // Only the two provider names below are handled. For any other provider the method
            // returns false without using the key.
            bool returnValue = false;
            try
            {
                // Fixed challenge. A fresh signature over it must verify against the certificate's
                // key pair.
                byte[] dataForAuthentication = new byte[] { 0x01, 0x02, 0x01, 0x02, 0x01, 0x02, 0x01, 0x02 };

                var keyProviderInformation = CertificateApi.GetKeyProviderInfo(authCert);

                if (string.CompareOrdinal(keyProviderInformation.ProviderName, "Microsoft Base Smart Card Crypto Provider") == 0)
                {
                    using (RSA? rsaKey = CertificateApi.GetRSA(authCert, SilentMode.On))
                    using (RSA? rsaKeyMan = CertificateApi.GetRSA(authCert, SilentMode.Off))
                    {
                        var cspParameters = CertificateApi.GetCspParameters(keyProviderInformation, SilentMode.On);
                        byte[] signedData = new byte[0];

                        if ((rsaKey != null) || (rsaKeyMan != null))
                        {
                            // With a PIN, a new CSP key object for the same container is opened
                            // with KeyPassword set, so the provider receives the PIN directly.
                            // Without a PIN, the key obtained with SilentMode.Off signs.
                            if (pin != null)
                            {
                                cspParameters.KeyPassword = pin;

                                using (var rsaPassword = new RSACryptoServiceProvider(cspParameters))
                                {
                                    signedData = rsaPassword.SignData(dataForAuthentication, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                                }
                            }
                            else
                            {
                                signedData = rsaKeyMan!.SignData(dataForAuthentication, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                            }
                        }

                        // The public parameters of rsaKeyMan are copied into a separate RSA
                        // object, which must accept the signature under the same SHA-512 and
                        // PKCS#1 settings used for signing.
                        using (var rsaPublicKey = new RSACryptoServiceProvider())
                        {
                            if (rsaKeyMan != null)
                            {
                                rsaPublicKey.ImportParameters(rsaKeyMan.ExportParameters(false));
                            }

                            returnValue = rsaPublicKey.VerifyData(dataForAuthentication, signedData, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                        }
                    }
                }
                else if (string.CompareOrdinal(keyProviderInformation.ProviderName, "Torderel CSP") == 0)
                {
                    // Same flow as the branch above, for the second supported provider.
                    using (RSA? rsaKey = CertificateApi.GetRSA(authCert, SilentMode.On))
                    using (RSA? rsaKeyMan = CertificateApi.GetRSA(authCert, SilentMode.Off))
                    {
                        var cspParameters = CertificateApi.GetCspParameters(keyProviderInformation, SilentMode.On);
                        byte[] signedData = new byte[0];

                        if ((rsaKey != null) || (rsaKeyMan != null))
                        {
                            if (pin != null)
                            {
                                cspParameters.KeyPassword = pin;

                                using (var rsaPassword = new RSACryptoServiceProvider(cspParameters))
                                {
                                    signedData = rsaPassword.SignData(dataForAuthentication, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                                }
                            }
                            else
                            {
                                signedData = rsaKeyMan!.SignData(dataForAuthentication, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                            }
                        }

                        using (var rsaPublicKey = new RSACryptoServiceProvider())
                        {
                            if (rsaKeyMan != null)
                            {
                                rsaPublicKey.ImportParameters(rsaKeyMan.ExportParameters(false));
                            }

                            returnValue = rsaPublicKey.VerifyData(dataForAuthentication, signedData, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown, so callers see the original exception rather than
                // false.
                logger.LogError("Error (Exception) - " + ex.Message + "on Authentication");
                throw;
            }

            return returnValue;
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// sets pin to csp
        /// </summary>
        /// <param name="cngKey"> CngKey</param>
        /// <param name="pin">pin of SmartCard</param>
        private void SetPin(CngKey cngKey, SecureString pin)
        {
            // Hands a PIN to a CNG smart-card key through the SmartCardPin property. The
            // SecureString is first copied into an unmanaged block owned by zeroHandle, then into
            // a managed buffer that SafeUnicodeByteArray sizes from pin.Length.
            SafeZeroFreeGlobalAllocHandle? zeroHandle = new SafeZeroFreeGlobalAllocHandle(this.logger, pin);

            using (var safeByteArray = new SafeUnicodeByteArray(pin.Length))
            {
                byte[]? bufferToZeroed = safeByteArray.GetArray();
                try
                {
                    // Copies exactly the managed buffer's length from the unmanaged copy of the
                    // PIN.
                    Marshal.Copy(zeroHandle.DangerousGetHandle(), bufferToZeroed, 0, bufferToZeroed.Length);
                    var cngProp = new CngProperty("SmartCardPin", bufferToZeroed, CngPropertyOptions.None);
                    cngKey.SetProperty(cngProp);
                }
                finally
                {
                    // Clears the managed copy and releases the unmanaged one whether or not
                    // setting the property failed.
                    if (bufferToZeroed != null)
                    {
                        for (int i = 0; i < bufferToZeroed.Length; i++)
                        {
                            bufferToZeroed[i] = 0;
                        }
                    }

                    zeroHandle.Dispose();
                }
            }
        }
        #endregion

        #region IDisposable-Memebers

        /// <inheritdoc/>
        public void Dispose()
        {
            this.logger.LogInformation("Dispose");
            this.Dispose(true);
            // Keeps the finalizer from calling Dispose(false) again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wird von der Dispose()- und von der Finalize()-Methode aufgerufen.
        /// </summary>
        /// <param name="disposing">true, falls Methode intern von der Dispose-Methode aufgerufen wird</param>
        protected virtual void Dispose(bool disposing)
        {
            // Nothing besides the flag is held, so both paths only mark the instance as disposed.
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
        }
        #endregion

    }
}
