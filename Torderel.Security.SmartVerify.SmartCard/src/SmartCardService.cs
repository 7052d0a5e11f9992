/*
 * Gives callers one entry point for smart card work: PIN login, reading the user's common name,
 * CMS signing and verification, and CMS encryption and decryption of passwords and text. Each
 * operation returns a response object with an error state rather than throwing. Every public
 * operation runs under one static lock, so calls from any instance never overlap. Authenticate
 * stores the certificate it logged in with in a shared field, and later operations reuse it and
 * skip their own card lookup. A card removal or change event from the host API clears that field.
 * Card and keyboard-mode events from the host API are raised again with this service as sender,
 * and the host program's installed version is checked once in the constructor.
 */
namespace Torderel.Security.SmartVerify.SmartCard
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Torderel.Security.SmartVerify.SmartCard.Contract;
    using Torderel.Security.SmartVerify.Utilities;

    using Microsoft.Extensions.Logging;
    using Microsoft.Win32;

    /// <summary>
    /// Service implementation of smart card access for SmartVerify API.
    /// </summary>
    [SuppressMessage("Design", "CA1063", Justification = "I don't like it.")]
    public class SmartCardService : ISmartCardService
    {
        /// <summary>
        /// Static, so it serializes card operations across all instances of the service, not just
        /// within one. Each public operation holds it for its whole run, including logging and
        /// disposal of the certificates it selected.
        /// </summary>
        private static readonly object Globallock = new();
        private readonly ILogger<SmartCardService> logger;
        private readonly ISiPaHostApi siPaHostApi;
        /// <summary>
        /// Set once by Dispose(bool), after which repeated calls return early.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Certificate from the last successful Authenticate. It is null until then and again after
        /// the card is removed or changed. When set, EncryptPassword, Encrypt and Sign use it
        /// directly and skip both the selector lookup and the key container name check, while
        /// GetUserName still rechecks it. Because it outlives a single call, those methods never
        /// dispose it; a certificate they selected themselves is disposed in their finally blocks.
        /// </summary>
        private X509Certificate2? actualAuthCert2Use;

        public SmartCardService(ILogger<SmartCardService> logger, ISiPaHostApi siPaHostApi)
        {
            this.logger = logger;
            this.siPaHostApi = siPaHostApi;
            this.logger.LogInformation("Constructor");
            // Handlers are attached before the version check, so host events are forwarded as soon
            // as the service exists. The card handler also clears the cached certificate on
            // removal or change.
            this.siPaHostApi.SmartCardStateChanged += this.SmartcardStateEventHandler;
            this.siPaHostApi.KeyboardModeChanged += this.KeyboardModeEventHandler;
            // Evaluated only here. A host program installed or updated after construction is not
            // reflected until a new service is created.
            this.IsSiPaAvailable = this.CheckIfSipaAvailableAndVersionCorrect();
        }

        /// <summary>
        /// Reads the CompVersion value under this fixed HKLM path. It returns true only when the
        /// key exists, the value exists and is not "0", and its digits parse to a version strictly
        /// greater than 6.8. Every other outcome gives false.
        /// </summary>
        private bool CheckIfSipaAvailableAndVersionCorrect()
        {
            this.logger.LogInformation("CheckIfSipaAvailableAndVersionCorrect: Start ");
            bool isSipaAvailableAndVersionCorrect = false;
            bool isSipaPresent = false;
            string sipaVersion = string.Empty;
            // OpenSubKey returns null for a missing key, which leaves the presence flag false, so
            // no value is read and the result is false.
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\TORDEREL Sipa compact");
            if (key != null)
            {
                try
                {
                    // If the value is missing, GetValue returns null and ToString throws. The
                    // catch then treats the host program as absent instead of failing the
                    // constructor.
                    sipaVersion = key.GetValue("CompVersion").ToString();
                    // The string "0" counts as not installed, the same as a missing key or value.
                    if (sipaVersion is not "0")
                    {
                        isSipaPresent = true;
                    }
                }
                catch (Exception)
                {
                    isSipaPresent = false;
                }
            }

            if (isSipaPresent)
            {
                // Only digits and dots are kept before parsing, so any text around the number is
                // dropped. For example, "V6.10" becomes "6.10", which parses as major 6, minor 10.
                // A value without a minor part or without digits does not parse and leaves version
                // null, which is never greater than 6.8.
                Version.TryParse(new string(sipaVersion.Where(x => x == '.' || char.IsDigit(x))
                                                       .ToArray()), out Version? version);
                Version version6d8 = new("6.8");
                this.logger.LogInformation("{CheckIfSipaAvailableAndVersionCorrectInfo}: SiPa V.{version}", "CheckIfSipaAvailableAndVersionCorrect", version);
                // The comparison is strictly greater and uses numeric components, not text. "6.8"
                // itself gives false, "6.10" gives true because minor 10 is compared as a number
                // against 8, and "7.0" gives true on the major part.
                isSipaAvailableAndVersionCorrect = version > version6d8;
            }

            this.logger.LogInformation("{CheckIfSipaAvailableAndVersionCorrectInfo}: {isSipaAvailableAndVersionCorrect}", "CheckIfSipaAvailableAndVersionCorrect", isSipaAvailableAndVersionCorrect);
            this.logger.LogInformation("CheckIfSipaAvailableAndVersionCorrect: End ");
            return isSipaAvailableAndVersionCorrect;
        }

        /// <summary>
        /// Holds the result of the registry check made in the constructor. It has no setter, so it
        /// stays fixed for the life of the instance.
        /// </summary>
        public bool IsSiPaAvailable
        {
            get;
        }

        /// <summary>
        /// Finalizer path. It passes false, so Dispose(bool) only sets the disposed flag.
        /// </summary>
        ~SmartCardService()
            => this.Dispose(false);

        /// <summary>
        /// Gets the user name from the auth certificate of the smart card.
        /// </summary>
        /// <returns>User name from auth certificate. In failure cases empty string.</returns>
        public UserNameResponse GetUserName()
        {
            // With a cached certificate from Authenticate, the name is read from that certificate.
            // Otherwise the single authentication certificate on the card is selected. In both
            // cases the certificate must pass CheckKeyContainerName before its common name is
            // returned, and every failure returns an empty name with a specific error state.
            lock (Globallock)
            {
            this.logger.LogInformation("GetUserName: Start ");
            UserNameResponse userNameResponse;

            try
            {
                // Created in both branches, because GetCommonName is called on the selector even
                // when the cached certificate is used.
                using var certificateSelector = new CertificateSelector(this.logger);

                string userName;
                if (this.actualAuthCert2Use == null)
                {
                    CertResponse authCert = certificateSelector.SelectAuthCert();
                    this.logger.LogInformation("{GetUserNameInfo}: authCert CertResponse {authCert}", "GetUserName", authCert);
                    // Certificate is non-null on this path because the selector reported
                    // Successful; the null-forgiving operators below rely on that.
                    if (authCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                    {
                        using var certificateApi = new CertificateApi(this.logger);
                        if (certificateApi.CheckKeyContainerName(authCert.Certificate!))
                        {
                            userName = certificateSelector.GetCommonName(authCert.Certificate!);
                            userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.Successful, userName);
                            this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                        }
                        else
                        {
                            userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.WrongKeyContainerName, string.Empty);
                            this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                            return userNameResponse;
                        }

                    }
                    else
                    {
                        // Multiple and missing certificates map to their own error states. Any
                        // other non-successful selector state is also reported as
                        // NoAuthenticationCertificate, with an empty name.
                        if (authCert.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                        {
                            userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.MultipleAuthenticationCertificates, string.Empty);
                            this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                            return userNameResponse;
                        }
                        else if (authCert.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                        {
                            userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.NoAuthenticationCertificate, string.Empty);
                            this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                            return userNameResponse;
                        }
                        else
                        {
                            userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.NoAuthenticationCertificate, string.Empty);
                            this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                            return userNameResponse;
                        }
                    }
                }
                else
                {
                    using var certificateApi = new CertificateApi(this.logger);
                    // The cached certificate is checked again here, unlike in Sign, Encrypt and
                    // EncryptPassword, which use it as is. A failing check returns
                    // WrongKeyContainerName but leaves the cache untouched.
                    if (certificateApi.CheckKeyContainerName(this.actualAuthCert2Use))
                    {
                        userName = certificateSelector.GetCommonName(this.actualAuthCert2Use);
                        userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.Successful, userName);
                        this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                    }
                    else
                    {
                        userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.WrongKeyContainerName, string.Empty);
                        this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                        return userNameResponse;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from selection, the name check or name reading becomes an
                // Exception state. It carries the exception and an empty name and returns early.
                userNameResponse = new UserNameResponse(UserNameResponse.ErrorStateEnum.Exception,
                                                        string.Empty,
                                                        e);
                this.logger.LogInformation("{GetUserNameInfo}: {userNameResponse}", "GetUserName", userNameResponse);
                return userNameResponse;
            }

            // Only the two successful paths reach this point; every failure has already returned.
            this.logger.LogInformation("GetUserName: End ");
            return userNameResponse;
            }
        }

        /// <summary>
        /// Encrypt the password with own auth certificate and partner crypt certificate from smart card.
        /// </summary>
        /// <param name="password">
        /// The password.
        /// </param>
        /// <returns>
        /// Result status and Base64 encoded CMS blob. In failure cases empty string is returned.
        /// </returns>
        /// <remarks>
        /// DPNO-18035: Unexpected exception caught in method Encrypt
        /// </remarks>
        public EncryptPasswordResponse EncryptPassword(SecureString password)
        {
            lock (Globallock)
            {
            // Builds a CMS envelope for the partner crypt certificate in three guarded stages:
            // find the own authentication certificate, find its matching crypt certificate, then
            // encrypt. Each stage returns its own error state with an empty byte array on failure.
            // The outer catch turns anything else, such as an exception while reading the
            // password, into an Exception state.
            this.logger.LogInformation("EncryptPassword: Start ");
            EncryptPasswordResponse encryptPasswordResponse;
            // Stays empty on every failure path, so failed responses carry a zero-length array
            // rather than null. Only a successful EncryptCms replaces it.
            byte[] cms = Array.Empty<byte>();

            try
            {
                // Only the length is logged, never the characters.
                this.logger.LogInformation("{EncryptPasswordInfo}: Parameter password.Length = {PasswordLength}", "EncryptPassword", password.Length);

                using TracelessArray<byte> plainPassword = password.ToUnprotectedBytesUtf8Decoded();

                X509Certificate2? ownCertificate;

                // Authenticate ok?
                if (this.actualAuthCert2Use != null)
                {
                    // The cached certificate is taken without the key container check that a
                    // freshly selected one gets.
                    ownCertificate = this.actualAuthCert2Use;
                }
                else
                {
                    // get my auth certificate from card
                    try
                    {
                        using var certificateSelector = new CertificateSelector(this.logger);
                        // Selected for this call only. The cache is null on this path, so the
                        // finally of the encryption stage disposes it.
                        CertResponse authCert = certificateSelector.SelectAuthCert();
                        this.logger.LogInformation("{EncryptPasswordInfo}: authCert CertResponse = {authCert}", "EncryptPassword", authCert);
                        if (authCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                        {
                            using var certificateApi = new CertificateApi(this.logger);
                            if (certificateApi.CheckKeyContainerName(authCert.Certificate!))
                            {
                                ownCertificate = authCert.Certificate;
                            }
                            else
                            {
                                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.WrongKeyContainerName, cms);
                                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                                return encryptPasswordResponse;
                            }
                        }
                        else
                        {
                            // As in GetUserName, multiple certificates get their own state, and
                            // both a missing certificate and any other selector state become
                            // NoAuthenticationCertificate.
                            if (authCert.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                            {
                                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.MultipleAuthenticationCertificates, cms);
                                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                                return encryptPasswordResponse;
                            }
                            else if (authCert.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                            {
                                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.NoAuthenticationCertificate, cms);
                                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                                return encryptPasswordResponse;
                            }
                            else
                            {
                                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.NoAuthenticationCertificate, cms);
                                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                                return encryptPasswordResponse;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                                                                              cms,
                                                                              e);
                        this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                        return encryptPasswordResponse;
                    }
                }

                // get partner's crypt certificate from card
                X509Certificate2? partnerCertificate;
                try
                {
                    using var certificateSelector = new CertificateSelector(this.logger);
                    // The crypt certificate is chosen relative to ownCertificate, so it depends on
                    // which authentication certificate is in use, cached or freshly selected.
                    CertResponse cryptCert = certificateSelector.SelectCryptCert(ownCertificate);
                    this.logger.LogInformation("{EncryptPasswordInfo}: cryptCert CertResponse = {cryptCert}", "EncryptPassword", cryptCert);
                    if (cryptCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                    {
                        using var certificateApi = new CertificateApi(this.logger);
                        if (certificateApi.CheckKeyContainerName(cryptCert.Certificate!))
                        {
                            // The crypt certificate must pass the key container name check, and
                            // its key container name must carry the same user ID as the own
                            // certificate's. A mismatch returns
                            // DifferentUserIdsInKeyContainerNames before anything is encrypted.
                            if (certificateApi.CompareUserIdInsideAKeyContainerNameForTwoCertificates(ownCertificate, cryptCert.Certificate))
                            {
                                partnerCertificate = cryptCert.Certificate;
                            }
                            else
                            {
                                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.DifferentUserIdsInKeyContainerNames, cms);
                                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                                return encryptPasswordResponse;
                            }
                        }
                        else
                        {
                            encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.WrongKeyContainerName, cms);
                            this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                            return encryptPasswordResponse;
                        }
                    }
                    else
                    {
                        if (cryptCert.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                        {
                            encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.MultipleCryptCertificates, cms);
                            this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                            return encryptPasswordResponse;
                        }
                        else if (cryptCert.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                        {
                            encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.NoCryptCertificate, cms);
                            this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                            return encryptPasswordResponse;
                        }
                        else
                        {
                            encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.NoCryptCertificate, cms);
                            this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                            return encryptPasswordResponse;
                        }
                    }
                }
                catch (Exception e)
                {
                    encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                        cms,
                        e);
                    this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                    return encryptPasswordResponse;
                }

                // encrypt the blob
                try
                {
                    using var smartCardOperations = new SmartCardOperations(this.logger);
                    // The provider name of the own certificate, not the partner's, decides which
                    // algorithm OID is passed to EncryptCms. The comparison is ordinal, so a name
                    // that differs only in case or spacing matches neither branch. Any other
                    // provider leaves the OID null.
                    KeyProviderInfo keyProviderInfo = CertificateApi.GetKeyProviderInfo(ownCertificate); // ownCertificate is not null otherwise exception is thrown
                    Oid? contentEncryptionOid = null;
                    if (string.CompareOrdinal(keyProviderInfo.ProviderName, "Microsoft Base Smart Card Crypto Provider") == 0)
                    {
                        contentEncryptionOid = new Oid("2.16.840.1.101.3.4.1.42", null);
                    }
                    else if (string.CompareOrdinal(keyProviderInfo.ProviderName, "Torderel CSP") == 0)
                    {
                        contentEncryptionOid = new Oid("1.2.840.113549.3.7", null);
                    }

                    // Only the partner certificate is passed as recipient. ownCertificate took
                    // part only in the user ID comparison and the OID choice.
                    cms = smartCardOperations.EncryptCms(plainPassword, partnerCertificate, contentEncryptionOid);
                    encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Successful, cms);
                    this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                }
                catch (Exception e)
                {
                    // Failures in this stage are reported as EncryptionError rather than
                    // Exception, which separates the encryption step from the certificate lookups.
                    encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.EncryptionError,
                        cms,
                        e);
                    this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
                    return encryptPasswordResponse;
                }
                finally
                {
                    // Only a certificate selected in this call is disposed; the cached one from
                    // Authenticate must stay usable for later calls. The partner certificate is
                    // always selected per call, so it is always disposed here.
                    if (this.actualAuthCert2Use == null)
                    {
                        ownCertificate?.Dispose();
                    }
                    partnerCertificate?.Dispose();
                }
            }
            catch (Exception e)
            {
                // Catches exceptions outside the stage-level catches. It does not return early, so
                // control falls through to the final log line and the same return as the success
                // path.
                encryptPasswordResponse = new EncryptPasswordResponse(EncryptPasswordResponse.ErrorStateEnum.Exception,
                                                                      cms,
                                                                      e);
                this.logger.LogInformation("{EncryptPasswordInfo}: {encryptPasswordResponse}", "EncryptPassword", encryptPasswordResponse);
            }

            this.logger.LogInformation("EncryptPassword: End ");
            return encryptPasswordResponse;
            }
        }

        /// <summary>
        /// Decrypt a cms password with card certificates.
        /// </summary>
        /// <param name="encryptedPasswordCms">
        /// the cms blob.
        /// </param>
        /// <remarks>Exception handling is done in <see cref="SmartCardOperations"/></remarks>
        /// <returns>Result status and decrypted plain text password as SecureString UTF8 encoded. Empty SecureString in failure cases.</returns>
        public DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms)
        {
            lock (Globallock)
            {
            // No certificate is selected here: DecryptCms is given only the blob. Any exception
            // from logging, decryption or conversion becomes DecryptionError with a new, empty
            // SecureString.
            this.logger.LogInformation("DecryptPassword: Start ");
            DecryptPasswordResponse decryptPasswordResponse;
            try
            {
                // The whole encrypted blob is logged as hex, as both template argument and message
                // text.
                string parameterValue = encryptedPasswordCms.ToHexString();
                this.logger.LogInformation("{DecryptPasswordInfo}: Parameter encryptedPasswordCms = " + parameterValue, "DecryptPassword", parameterValue);

                using var smartCardOperations = new SmartCardOperations(this.logger);
                using TracelessArray<byte> decryptedCms = smartCardOperations.DecryptCms(encryptedPasswordCms);
                // The conversion must happen inside the using scope, before decryptedCms is
                // disposed at the end of the try block.
                var value = decryptedCms.Values.ToSecureStringUtf8Encoded();

                decryptPasswordResponse = new DecryptPasswordResponse(DecryptPasswordResponse.ErrorStateEnum.Successful, value);
                this.logger.LogInformation("{DecryptPasswordInfo}: {decryptPasswordResponse}", "DecryptPassword", decryptPasswordResponse);
            }
            catch (Exception e)
            {
                decryptPasswordResponse = new DecryptPasswordResponse(DecryptPasswordResponse.ErrorStateEnum.DecryptionError,
                                                                      new SecureString(),
                                                                      e);
                this.logger.LogInformation("{DecryptPasswordInfo}: {decryptPasswordResponse}", "DecryptPassword", decryptPasswordResponse);
                return decryptPasswordResponse;
            }

            this.logger.LogInformation("DecryptPassword: End ");
            return decryptPasswordResponse;
            }
        }

        /// <summary>
        /// Encrypt the text with own auth certificate and <paramref name="pubCert"/>.
        /// </summary>
        /// <param name="text">
        /// A text.
        /// </param>
        /// <param name="pubCert">
        /// The pub cert.
        /// </param>
        /// <returns>
        /// Result status and base64 encoded CMS blob. In failure cases empty string is returned.
        /// </returns>
        public EncryptResponse Encrypt(SecureString text, string pubCert)
        {
            lock (Globallock)
            {
            // Encrypts text for a caller-supplied certificate instead of the card's crypt
            // certificate. The card's authentication certificate is still looked up, but here it
            // only chooses the algorithm OID.
            this.logger.LogInformation("Encrypt: Start ");
            // Only whether the length exceeds one is logged, not the length or content.
            this.logger.LogInformation(text.Length > 1 ? "Encrypt: Parameter text.length > 1" : "Encrypt: Parameter text.length =< 1");

            EncryptResponse encryptResponse;

            // The string is turned into bytes and parsed as a certificate. The resulting object
            // belongs to this call and is disposed in the final finally block.
            var pubCertificate = new X509Certificate2(pubCert.ToBytesUtf8Decoded());
            this.logger.LogInformation("Encrypt: Parameter pubCert Thumbprint = " + pubCertificate.Thumbprint, pubCertificate.Thumbprint);

            using TracelessArray<byte> plainText = text.ToUnprotectedBytesUtf8Decoded();

            X509Certificate2? ownCertificate;

            // Authenticate ok?
            if (this.actualAuthCert2Use != null)
            {
                // As in the other operations, the cached certificate skips selection and the key
                // container check.
                ownCertificate = this.actualAuthCert2Use;
            }
            else
            {
                // get my auth certificate from card
                try
                {
                    using var certificateSelector = new CertificateSelector(this.logger);
                    CertResponse authCert = certificateSelector.SelectAuthCert();
                    this.logger.LogInformation("{EncryptInfo}: authCert CertResponse (for oidToUse) = {authCert}", "Encrypt", authCert);
                    // Unlike EncryptPassword, every selection failure here is reported as
                    // EncryptionError with an empty string. That includes multiple or missing
                    // certificates, a failed key container check and a thrown exception.
                    if (authCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                    {
                        using var certificateApi = new CertificateApi(this.logger);
                        if (certificateApi.CheckKeyContainerName(authCert.Certificate!))
                        {
                            ownCertificate = authCert.Certificate;
                        }
                        else
                        {
                            encryptResponse = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError, string.Empty);
                            this.logger.LogInformation("{EncryptInfo}: {encryptResponse}", "Encrypt", encryptResponse);
                            return encryptResponse;
                        }
                    }
                    else
                    {
                        encryptResponse = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError, string.Empty);
                        this.logger.LogInformation("{EncryptInfo}: {encryptResponse}", "Encrypt", encryptResponse);
                        return encryptResponse;
                    }
                }
                catch (Exception e)
                {
                    encryptResponse = new EncryptResponse(EncryptResponse.ErrorStateEnum.EncryptionError, string.Empty, e);
                    this.logger.LogInformation("{EncryptInfo}: {encryptResponse}", "Encrypt", encryptResponse);
                    return encryptResponse;
                }
            }

            // Declared outside the try so the catch can put it into the Exception response. It is
            // still empty unless the failure came after the Base64 conversion.
            string base64EncryptedText = string.Empty;
            try
            {
                using var smartCardOperations = new SmartCardOperations(this.logger);
                // Same provider-based OID choice as in EncryptPassword; an unknown provider leaves
                // it null.
                KeyProviderInfo keyProviderInfo = CertificateApi.GetKeyProviderInfo(ownCertificate); // ownCertificate is not null otherwise exception is thrown
                Oid? contentEncryptionOid = null;
                if (string.CompareOrdinal(keyProviderInfo.ProviderName, "Microsoft Base Smart Card Crypto Provider") == 0)
                {
                    contentEncryptionOid = new Oid("2.16.840.1.101.3.4.1.42", null);
                }
                else if (string.CompareOrdinal(keyProviderInfo.ProviderName, "Torderel CSP") == 0)
                {
                    contentEncryptionOid = new Oid("1.2.840.113549.3.7", null);
                }

                // pubCertificate, not a card certificate, is the recipient of the envelope.
                byte[] encryptedText = smartCardOperations.EncryptCms(plainText, pubCertificate, contentEncryptionOid);
                string textAsHexString = encryptedText.ToHexString();
                this.logger.LogInformation("Encrypt: encryptedText as ByteArray = " + textAsHexString, textAsHexString);
                base64EncryptedText = Convert.ToBase64String(encryptedText);
                // Zeroes the raw encrypted bytes once the Base64 copy exists.
                Array.Clear(encryptedText, 0, encryptedText.Length);
                this.logger.LogInformation("Encrypt: encryptedText as Base64 = " + base64EncryptedText, base64EncryptedText);
                encryptResponse = new EncryptResponse(EncryptResponse.ErrorStateEnum.Successful, base64EncryptedText);
                this.logger.LogInformation("{EncryptInfo}: {encryptResponse}", "Encrypt", encryptResponse);
            }
            catch (Exception e)
            {
                // Errors in the encryption stage give Exception here, whereas selection errors
                // above give EncryptionError.
                encryptResponse = new EncryptResponse(EncryptResponse.ErrorStateEnum.Exception, base64EncryptedText, e);
                this.logger.LogInformation("{EncryptInfo}: {encryptResponse}", "Encrypt", encryptResponse);
                return encryptResponse;
            }
            finally
            {
                // A certificate selected in this call is disposed, the cached one is kept, and the
                // caller's parsed certificate is always disposed.
                if (this.actualAuthCert2Use == null)
                {
                    ownCertificate?.Dispose();
                }
                pubCertificate.Dispose();
            }

            this.logger.LogInformation("Encrypt: End ");
            return encryptResponse;
            }
        }

        /// <summary>
        /// Sign with auth certificate from smart card.
        /// </summary>
        /// <param name="dataToSign">
        /// The data to sign.
        /// </param>
        /// <remarks>
        /// Exception handling done in helper <see cref="SmartCardOperations"/>
        /// </remarks>
        /// <returns>
        /// Response with status and Base64 encoded CMS blob. In failure cases empty string.
        /// </returns>
        public SignResponse Sign(byte[] dataToSign)
        {
            lock (Globallock)
            {
            // Produces a CMS signature with the authentication certificate and returns it Base64
            // encoded. The cached certificate from Authenticate is preferred; otherwise the single
            // card certificate that passes the key container check is used.
            this.logger.LogInformation("Sign: Start ");
            SignResponse signResponse;
            string signedDataB64 = string.Empty;
            // Never filled in, so every selection failure response carries this empty string as
            // its payload.
            string emptyPayload = string.Empty;

            // A null dataToSign is only logged here and then passed on to SignCms unchanged.
            if (dataToSign == null)
            {
                this.logger.LogInformation("Sign: Parameter dataToSign == null.");
            }
            else
            {
                this.logger.LogInformation("Sign: Parameter dataToSign != null.");
            }

            X509Certificate2? authCertificate;

            // Authenticate ok?
            if (this.actualAuthCert2Use != null)
            {
                authCertificate = this.actualAuthCert2Use;
            }
            else
            {
                try
                {
                    using var certificateSelector = new CertificateSelector(this.logger);
                    CertResponse authCert = certificateSelector.SelectAuthCert();
                    this.logger.LogInformation("{SignInfo}: authCert CertResponse = {authCert}", "Sign", authCert);
                    if (authCert.ErrorState == CertResponse.ErrorStateEnum.Successful)
                    {
                        using var certificateApi = new CertificateApi(this.logger);
                        if (certificateApi.CheckKeyContainerName(authCert.Certificate!))
                        {
                            authCertificate = authCert.Certificate;
                        }
                        else
                        {
                            signResponse = new SignResponse(SignResponse.ErrorStateEnum.WrongKeyContainerName, emptyPayload);
                            this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                            return signResponse;
                        }
                    }
                    else
                    {
                        // Missing certificates and any unlisted selector state give
                        // NoAuthenticationCertificate; only MultipleCertificates gets its own
                        // state.
                        if (authCert.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                        {
                            signResponse = new SignResponse(SignResponse.ErrorStateEnum.NoAuthenticationCertificate, emptyPayload);
                            this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                            return signResponse;
                        }
                        else if (authCert.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                        {
                            signResponse = new SignResponse(SignResponse.ErrorStateEnum.MultipleAuthenticationCertificates, emptyPayload);
                            this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                            return signResponse;
                        }
                        else
                        {
                            signResponse = new SignResponse(SignResponse.ErrorStateEnum.NoAuthenticationCertificate, emptyPayload);
                            this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                            return signResponse;
                        }
                    }
                }
                catch (Exception e)
                {
                    signResponse = new SignResponse(SignResponse.ErrorStateEnum.Exception, emptyPayload, e);
                    this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                    return signResponse;
                }
            }

            try
            {
                using var smartCardOperations = new SmartCardOperations(this.logger);
                // authCertificate is set on this path, because every branch that leaves it unset
                // has already returned.
                byte[] signedDataBytes = smartCardOperations.SignCms(dataToSign, authCertificate);
                signedDataB64 = Convert.ToBase64String(signedDataBytes);
                // Clears the raw signed bytes once the Base64 copy is made.
                Array.Clear(signedDataBytes, 0, signedDataBytes.Length);
                signResponse = new SignResponse(SignResponse.ErrorStateEnum.Successful, signedDataB64);
                // Reset after the response is built, so the local no longer holds the payload. If
                // a failure comes after the Base64 conversion, the SigningError response still
                // carries the value.
                signedDataB64 = string.Empty;
                this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
            }
            catch (Exception e)
            {
                signResponse = new SignResponse(SignResponse.ErrorStateEnum.SigningError, signedDataB64, e);
                this.logger.LogInformation("{SignInfo}: {signResponse}", "Sign", signResponse);
                return signResponse;
            }
            finally
            {
                // Disposes only a certificate selected in this call, never the cached one.
                if (this.actualAuthCert2Use == null)
                {
                    authCertificate?.Dispose();
                }
            }

            this.logger.LogInformation("Sign: End ");
            return signResponse;
            }
        }

        /// <summary>
        /// Verifies a Base64 encoded CMS blob.
        /// </summary>
        /// <param name="signResponse">
        /// The Base64 encoded CMS blob.
        /// </param>
        /// <remarks>
        /// Exception handling done in helper <see cref="SmartCardOperations"/>
        /// </remarks>
        /// <returns>
        /// API result state and flag indicating success of the verification. False in exception cases.
        /// </returns>
        public VerifyResponse Verify(SignResponse signResponse)
        {
            lock (Globallock)
            {
            // Success means only that VerifyCms returned without throwing. The flag is then true
            // with Successful; any exception gives false with Exception.
            this.logger.LogInformation("Verify: Start ");
            this.logger.LogInformation("{VerifyInfo}: Parameter SignResponse = {signResponse}.", "Verify", signResponse);

            VerifyResponse verifyResponse;

            // Decodes the Base64 payload of an earlier Sign response back into the CMS bytes that
            // VerifyCms expects.
            byte[] signedCms = Convert.FromBase64String(signResponse.Response);
            try
            {
                using var smartCardOperations = new SmartCardOperations(this.logger);
                smartCardOperations.VerifyCms(signedCms);
                // Cleared on success before returning. The finally clears again on every path,
                // including failures.
                Array.Clear(signedCms, 0, signedCms.Length);
                verifyResponse = new VerifyResponse(VerifyResponse.ErrorStateEnum.Successful, true);
                this.logger.LogInformation("{VerifyInfo}: {verifyResponse}", "Verify", verifyResponse);
                this.logger.LogInformation("Verify: End ");
                return verifyResponse;
            }
            catch (Exception e)
            {
                verifyResponse = new VerifyResponse(VerifyResponse.ErrorStateEnum.Exception, false, e);
                this.logger.LogInformation("{VerifyInfo}: {verifyResponse}", "Verify", verifyResponse);
                return verifyResponse;
            }
            finally
            {
                Array.Clear(signedCms, 0, signedCms.Length);
            }
            }
        }

        /// <summary>
        /// Authenticate with the smart card.
        /// </summary>
        /// <param name="pin">
        /// The PIN. Null if authentication is done from EXT panel on SiPa USB device.
        /// </param>
        /// <param name="certificate">
        /// certificate The certificate (authentication cert) the user wants to select. Especially for smartcards with multiple
        /// authentication certificates.
        /// </param>
        /// <returns>
        /// True if authentication was successful. False in all other cases.
        /// </returns>
        public AuthenticateResponse Authenticate(SecureString pin, X509Certificate2? certificate)
        {
            lock (Globallock)
            {
            // Logs in with the PIN on a given or selected authentication certificate. On success
            // it stores that certificate as the one later operations use until the card is removed
            // or changed.
            this.logger.LogInformation("Authenticate: Start");
            AuthenticateResponse authenticateResponse;
            X509Certificate2? authCert;

            // Without a given certificate, the card must hold exactly one authentication
            // certificate that passes the key container check. A given certificate is used as is,
            // with no selection or check.
            if (certificate == null)
            {
                try
                {
                    // Only which side of one the PIN length falls on is logged.
                    this.logger.LogInformation(pin?.Length > 1 ? "Authenticate: Parameter pin.length > 1" : "Authenticate: Parameter pin.length =< 1");
                    using var certificateSelector = new CertificateSelector(this.logger);
                    CertResponse authCertCertResponse = certificateSelector.SelectAuthCert();
                    this.logger.LogInformation("{AuthenticateInfo}: authCert CertResponse = {authCertCertResponse}", "Authenticate", authCertCertResponse);
                    if (authCertCertResponse.ErrorState == CertResponse.ErrorStateEnum.Successful)
                    {
                        using var certificateApi = new CertificateApi(this.logger);
                        if (certificateApi.CheckKeyContainerName(authCertCertResponse.Certificate!))
                        {
                            authCert = authCertCertResponse.Certificate;
                        }
                        else
                        {
                            authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.WrongKeyContainerName, false);
                            this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                            return authenticateResponse;
                        }
                    }
                    else
                    {
                        if (authCertCertResponse.ErrorState == CertResponse.ErrorStateEnum.NoCertificate)
                        {
                            authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate, false);
                            this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                            return authenticateResponse;
                        }
                        else if (authCertCertResponse.ErrorState == CertResponse.ErrorStateEnum.MultipleCertificates)
                        {
                            // For several certificates, the list is returned instead of a flag, so
                            // the caller can choose one and call again passing it as certificate.
                            authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.MultipleAuthenticationCertificates, null, authCertCertResponse.Certificates);
                            this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                            return authenticateResponse;
                        }
                        else
                        {
                            authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate, false);
                            this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                            return authenticateResponse;
                        }
                    }
                }
                catch (Exception e)
                {
                    authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, e);
                    this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                    return authenticateResponse;
                }
            }
            else
            {
                // use the given auth certificate
                authCert = certificate;
            }

            // authenticate, if this is successful we remember the used certificate
            try
            {
                using var smartCardOperations = new SmartCardOperations(this.logger);
                // A rejected login returns false and gives AuthenticateFailure, which is kept
                // apart from a thrown exception, which gives Exception.
                bool authenticationResponse = smartCardOperations.Authentication(authCert, pin);
                if (authenticationResponse)
                {
                    // Only success replaces the cache; a failed attempt leaves any previously
                    // cached certificate in place.
                    this.actualAuthCert2Use = authCert;
                    // The response carries the certificate actually used, whether it was given or
                    // selected.
                    authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Successful, authenticationResponse, null, authCert);
                }
                else
                {
                    authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.AuthenticateFailure, authenticationResponse, null);
                }

                this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
            }
            catch (Exception e)
            {
                authenticateResponse = new AuthenticateResponse(AuthenticateResponse.ErrorStateEnum.Exception, false, e);
                this.logger.LogInformation("{AuthenticateInfo}: {authenticateResponse}", "Authenticate", authenticateResponse);
                return authenticateResponse;
            }

            this.logger.LogInformation("Authenticate: End ");
            return authenticateResponse;
            }
        }

        /// <inheritdoc />
        public event EventHandler<SmartCardState>? SmartCardStateChanged;

        /// <inheritdoc />
        public event EventHandler<KeyboardMode>? KeyboardModeChanged;

        #region Dispose
        /// <inheritdoc />
        public void Dispose()
        {
            this.logger.LogInformation("Dispose");
            this.Dispose(true);
            // Suppresses the finalizer, since Dispose(true) has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marks the service as disposed and detaches it from the host API's events.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, including the finalizer after an explicit Dispose, do nothing
            // further.
            if (this.isDisposed)
                return;
            if (disposing)
            {
                this.siPaHostApi.SmartCardStateChanged -= this.SmartcardStateEventHandler;
                this.siPaHostApi.KeyboardModeChanged -= this.KeyboardModeEventHandler;
            }
            this.isDisposed = true;
        }
        #endregion  Dispose

        private void SmartcardStateEventHandler(object sender, SmartCardState scState)
        {
            // A removed or changed card drops the cached certificate, so the next operation
            // selects from the card again and needs a new Authenticate to be cached. Other states
            // keep it.
            if ((scState == SmartCardState.Removed) || (scState == SmartCardState.Changed))
            {
                this.actualAuthCert2Use = null;
            }
            // Raised again with this service as sender, after the cache has been cleared.
            this.SmartCardStateChanged?.Invoke(this, scState);
        }


        /// <summary>
        /// Passes keyboard-mode changes straight through with this service as sender; nothing is
        /// cached.
        /// </summary>
        private void KeyboardModeEventHandler(object sender, KeyboardMode kbMode)
            => this.KeyboardModeChanged?.Invoke(this, kbMode);
    }
}
