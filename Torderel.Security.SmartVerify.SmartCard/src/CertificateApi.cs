/*
 * Reads a certificate's key-provider property, checks its key usage and key-container naming, and
 * opens its private key. GetKeyProviderInfo turns the native provider info into a KeyProviderInfo.
 * The GetRSA, GetCspParameters and GetCngKey families start from that result, taking the classic
 * CSP route for a non-zero provider type and the CNG smart-card storage provider otherwise.
 * CheckKeyContainerName is the filter the certificate selector applies to each candidate, and it
 * builds its own short-lived selector to read the subject's user id. Instances hold only a logger;
 * the key helpers are static.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard
{
    internal partial class CertificateApi : IDisposable
    {
        /// <summary>
        /// Must not be null: the constructor and the finalizer call it without a null check.
        /// </summary>
        private readonly ILogger<SmartCardService> logger;
        private bool _disposed;

        public CertificateApi(ILogger<SmartCardService> logger)
        {
            this.logger = logger;
            logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Runs only when Dispose was never called; it logs and sets the disposed flag.
        /// </summary>
        ~CertificateApi()
        {
            logger.LogInformation("Destructor");
            Dispose(false);
        }

        /// <summary>
        /// Turns a false return of the native property read into a CryptographicException carrying
        /// the last Win32 error; pcbData is in/out, the buffer size going in and the byte count
        /// coming back.
        /// </summary>
        internal static void GetCertificateContextProperty(IntPtr pCertContext, CertificateContextProperties dwPropId, IntPtr pvData, ref uint pcbData)
        {
            if (!Crypt32.CertGetCertificateContextProperty(pCertContext, (uint)dwPropId, pvData, ref pcbData))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static KeyProviderInfo GetKeyProviderInfo(X509Certificate2 certificate)
        {
            CRYPT_KEY_PROV_INFO keyProvInfo = GetKeyProviderInfo(certificate.Handle);
            // Casting the unsigned dwKeySpec through int keeps any raw value, defined or not, for
            // the checks below.
            KeyNumber keySpec = (KeyNumber)(int)keyProvInfo.dwKeySpec;
            if (keySpec == KeyNumber.Unknown)
            {
                return new KeyProviderInfo
                {
                    KeyContainerName = keyProvInfo.pwszContainerName,
                    ProviderName = keyProvInfo.pwszProvName,
                    ProviderType = keyProvInfo.dwProvType,
                    KeySpec = KeyNumber.Unknown
                };
            }
            // Any other raw key spec that is not a named KeyNumber member is rejected with a plain
            // Exception.
            if (!Enum.IsDefined(typeof(KeyNumber), keySpec))
            {
                throw new Exception("invalid KeySpec: " + keyProvInfo.dwKeySpec.ToString());
            }
            return new KeyProviderInfo
            {
                KeyContainerName = keyProvInfo.pwszContainerName,
                ProviderName = keyProvInfo.pwszProvName,
                ProviderType = keyProvInfo.dwProvType,
                KeySpec = keySpec
            };
        }

        /// <summary>
        /// Stricter than GetKeyProviderInfo: it also throws for a null container name, so callers
        /// get either a non-null name or an exception.
        /// </summary>
        internal static string GetKeyContainerName(X509Certificate2 certificate)
        {
            CRYPT_KEY_PROV_INFO keyProvInfo = GetKeyProviderInfo(certificate.Handle);
            KeyNumber keySpec = (KeyNumber)(int)keyProvInfo.dwKeySpec;
            if (!Enum.IsDefined(typeof(KeyNumber), keySpec))
            {
                throw new Exception("invalid KeySpec: " + keyProvInfo.dwKeySpec.ToString());
            }
            if (keyProvInfo.pwszContainerName == null)
            {
                throw new NullReferenceException("invalid ContainerName");
            }
            return keyProvInfo.pwszContainerName;
        }

        /// <summary>
        /// Accepts a certificate only when its exact key-usage flags and its key-container name fit
        /// one of two patterns: DigitalSignature alone with an "s;&lt;id&gt;" container, or
        /// DataEncipherment plus KeyEncipherment with an "e;&lt;id&gt;;01" container. Failures
        /// inside the try blocks are logged and end in false.
        /// </summary>
        internal bool CheckKeyContainerName(X509Certificate2 certificate)
        {
            X509KeyUsageExtension? keyUsage = null;

            try
            {
                // Get keyUsage from x509 extension. For a given signature x509 certificate contain only signing extensions. 
                // so, signature certificate with incorrect keyUsage 'Key Encipherment' will not be consider as a valid signature certificate.
                foreach (var extension in certificate.Extensions)
                {
                    if (string.CompareOrdinal(extension.Oid.Value, "2.5.29.15") == 0)
                    {
                        keyUsage = (X509KeyUsageExtension)extension;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error (Exception) - " + ex.Message + "on getting oid");
            }

            var userId = string.Empty;

            // The selector's constructor reads the whole current-user store just to serve
            // GetUserId. If this fails, userId stays empty and the id comparison below is skipped
            // rather than failing.
            try
            {
                using var certificateSelector = new CertificateSelector(null);

                userId = certificateSelector.GetUserId(certificate);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error (Exception) - " + ex.Message + "on getting userId");
            }

            try
            {
                // check, if extenstion was found
                if (keyUsage != null)
                {
                    var keyContainerName = GetKeyContainerName(certificate);
                    var keyUsageFlags = keyUsage.KeyUsages;

                    logger.LogInformation("UserId: {0} KeyContainerName: {1} KeyUsageFlags: {2}", userId, keyContainerName, keyUsageFlags);

                    // authentification KeyUsage
                    if (keyUsageFlags == (X509KeyUsageFlags.DigitalSignature))
                    {
                        // check big key container
                        if (keyContainerName.StartsWith("s;"))
                        {
                            var arrayKeyContainerName = keyContainerName.Split(';');

                            // StartsWith("s;") guarantees index 1 exists. Example:
                            // "s;00000000001234567890" yields a 20-character part that parses as a
                            // long, and passes if userId is empty or equal to it; further ";"
                            // parts are ignored here.
                            if (arrayKeyContainerName[1].Length == 20 && long.TryParse(arrayKeyContainerName[1], out _) && (string.IsNullOrEmpty(userId) || (arrayKeyContainerName[1] == userId)))
                            {
                                return true;
                            }
                        }
                    }
                    else if ((keyUsageFlags) == (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment))
                    {
                        // check obsolete key container
                        if (keyContainerName.StartsWith("e;"))
                        {
                            var arrayKeyContainerName = keyContainerName.Split(';');

                            if (arrayKeyContainerName[1].Length == 20 && long.TryParse(arrayKeyContainerName[1], out _))
                            {
                                if (string.IsNullOrEmpty(userId) || (arrayKeyContainerName[1] == userId))
                                {
                                    // Unlike the sign-in case, exactly three parts are required:
                                    // "e;00000000001234567890;01" passes, while a fourth part or a
                                    // last part of "02" fails.
                                    if (arrayKeyContainerName.Length == 3)
                                    {
                                        if (arrayKeyContainerName[2] == "01")
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from GetKeyContainerName land here, for an undefined key spec or a
                // null container name.
                this.logger.LogError("Error (Exception) - " + ex.Message + "on checking keyContainer");
            }

            return false;
        }

        /// <summary>
        /// Compares ordinally the second ";"-part of both container names, the id part in the
        /// patterns CheckKeyContainerName accepts. Nothing is caught: an invalid key spec, a null
        /// container name or a name without ";" throws to the caller.
        /// </summary>
        internal bool CompareUserIdInsideAKeyContainerNameForTwoCertificates(X509Certificate2 authCert, X509Certificate2 cryptCert)
        {
            var authKeyContainerName = GetKeyContainerName(authCert);
            var cryptKeyContainerName = GetKeyContainerName(cryptCert);
            var authKeyContainerNameArray = authKeyContainerName.Split(';');
            var cryptKeyContainerNameArray = cryptKeyContainerName.Split(';');

            logger.LogInformation("KeyContainerAuth: {0} KeyContainerCrypt: {1}", authKeyContainerName, cryptKeyContainerName);

            // check userId wich is a part of the keyContainerName
            if (string.CompareOrdinal(authKeyContainerNameArray[1], cryptKeyContainerNameArray[1]) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always uses the smart-card key storage provider, opening the key by container name; the
        /// info's ProviderName and ProviderType play no part here.
        /// </summary>
        internal static CngKey GetCngKey(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            CngKeyOpenOptions cngKeyOpenOptions = GetCngKeyOpenOptions(keyProviderInfo, silentMode);
            return CngKey.Open(keyProviderInfo.KeyContainerName, CngProvider.MicrosoftSmartCardKeyStorageProvider, cngKeyOpenOptions);
        }

        internal static CngKey GetCngKey(X509Certificate2 certificate, SilentMode silentMode)
        {
            return GetCngKey(GetKeyProviderInfo(certificate), silentMode);
        }

        /// <summary>
        /// On adds Silent, so an operation needing a PIN prompt fails instead of showing UI; Off
        /// adds nothing; any other value throws ArgumentException.
        /// </summary>
        internal static CngKeyOpenOptions GetCngKeyOpenOptions(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            var cngKeyOpenOptions = CngKeyOpenOptions.None;
            switch (silentMode)
            {
                case SilentMode.On:
                    cngKeyOpenOptions |= CngKeyOpenOptions.Silent;
                    break;
                case SilentMode.Off:
                    break;
                default:
                    throw new ArgumentException("invalid value for SilentMode: " + silentMode.ToString());
            }

            return cngKeyOpenOptions;
        }

        /// <summary>
        /// can be used for authentication and encryption/description. Please differentiate with each keyusage.
        /// </summary>
        public static RSA GetRSA(X509Certificate2 certificate, SilentMode silentMode)
        {
            return GetRSA(GetKeyProviderInfo(certificate), silentMode);
        }

        public static RSA GetRSA(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            // provider type 0 - CNG key storage provider
            if (keyProviderInfo.ProviderType != 0)
            {
                return GetRSACryptoServiceProvider(keyProviderInfo, silentMode);
            }
            else
            {
                return GetRSACng(keyProviderInfo, silentMode);
            }
        }

        public static CspParameters GetCspParameters(X509Certificate2 certificate, SilentMode silentMode)
        {
            return GetCspParameters(GetKeyProviderInfo(certificate), silentMode);
        }

        /// <summary>
        /// UseExistingKey makes opening fail when the container is missing instead of creating a
        /// new key, and NoPrompt keeps the CSP from showing UI in silent mode.
        /// </summary>
        public static CspParameters GetCspParameters(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            var cspParameters = new CspParameters((int)keyProviderInfo.ProviderType, keyProviderInfo.ProviderName, keyProviderInfo.KeyContainerName);
            cspParameters.Flags |= CspProviderFlags.UseExistingKey;
            switch (silentMode)
            {
                case SilentMode.On:
                    cspParameters.Flags |= CspProviderFlags.NoPrompt;
                    break;
                case SilentMode.Off:
                    break;
                default:
                    throw new ArgumentException("invlaid value for SilentMode: " + silentMode.ToString());
            }

            // The KeySpec enum value is passed on as its integer, Unknown included, to choose the
            // key pair in the container.
            cspParameters.KeyNumber = (int)keyProviderInfo.KeySpec;

            return cspParameters;
        }

        public static RSACryptoServiceProvider GetRSACryptoServiceProvider(X509Certificate2 certificate, SilentMode silentMode)
        {
            return GetRSACryptoServiceProvider(GetKeyProviderInfo(certificate), silentMode);
        }

        public static RSACryptoServiceProvider GetRSACryptoServiceProvider(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            return new RSACryptoServiceProvider(GetCspParameters(keyProviderInfo, silentMode));
        }

        public static RSACng GetRSACng(X509Certificate2 certificate, SilentMode silentMode)
        {
            return GetRSACng(GetKeyProviderInfo(certificate), silentMode);
        }

        /// <summary>
        /// The CngKey opened here is disposed as the using block ends; the returned RSACng belongs
        /// to the caller.
        /// </summary>
        public static RSACng GetRSACng(KeyProviderInfo keyProviderInfo, SilentMode silentMode)
        {
            RSACng rsaCng = null;

            using (CngKey key = GetCngKey(keyProviderInfo, silentMode))
            {
                rsaCng = new RSACng(key);
            }

            return rsaCng;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The class owns no disposable fields, so both paths only set the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }
    }
}
