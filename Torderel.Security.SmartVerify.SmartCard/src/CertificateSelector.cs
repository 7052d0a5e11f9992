/*
 * Picks the user's sign-in and encryption certificates from a snapshot of the current-user
 * personal store, taken once when a CertificateSelector is constructed. SelectAuthCert and
 * SelectCryptCert narrow the snapshot by key usage and chain validity, then by a fixed issuer
 * substring, then through CertificateApi.CheckKeyContainerName. The crypt search also requires the
 * same issuer as the given sign-in certificate. The matches are wrapped in a CertResponse, which
 * exposes a Certificate only when exactly one matched. GetUserId and GetCommonName parse the
 * subject name, and CertificateApi also calls GetUserId.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard
{
    /// <summary>
    /// Outcome of a selection: an error state and the matching certificates, the collection being
    /// null when none matched.
    /// </summary>
    public class CertResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoCertificate,
            MultipleCertificates
        }


        /// <summary>
        /// Wraps one certificate as a successful result, so Certificate returns it.
        /// </summary>
        public CertResponse(X509Certificate2 certificate)
        {
            ErrorState = ErrorStateEnum.Successful;
            Certificates = new X509Certificate2Collection();
            Certificates.Add(certificate);
        }

        public CertResponse(ErrorStateEnum errorStateEnum, X509Certificate2Collection certificates)
        {
            ErrorState = errorStateEnum;
            Certificates = certificates;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("CertResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");

            if (Certificate != null)
            {
                stringBuilder.Append("\tCertificate Thumbprint = " + Certificate.Thumbprint + "\n");
            }
            else
            {
                stringBuilder.Append("\tCertificate = null \n");
            }

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        /// <summary>
        /// Returns a certificate only for exactly one match; NoCertificate carries a null
        /// collection and MultipleCertificates two or more, so both give null.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                if (Certificates != null && Certificates.Count == 1)
                {
                    return Certificates[0];
                }
                else
                {
                    return null;
                }
            }
        }

        public X509Certificate2Collection Certificates { get; }
    }

    internal class CertificateSelector : IDisposable
    {
        // ==================================================
        // construction / destruction
        // ==================================================

        private readonly ILogger<SmartCardService> logger;

        private bool isDisposed = false;
        /// <summary>
        /// Read once in the constructor, so later store changes are not seen; Dispose empties it.
        /// </summary>
        private X509Certificate2Collection certCollectionCurrentUserStore;

        /// <summary>
        /// The logger may be null; this class only calls it through ?.
        /// </summary>
        public CertificateSelector(ILogger<SmartCardService> logger)
        {
            this.logger = logger;
            this.logger?.LogInformation("Constructor");

            this.certCollectionCurrentUserStore = this.GetCertCollectionFromCurrentUserStore();
        }

        ~CertificateSelector()
        {
            this.logger?.LogInformation("Destructor");
            Dispose(false);
        }

        // ==================================================
        // private functions
        // ==================================================

        private X509Certificate2Collection GetCertCollectionFromCurrentUserStore()
        {
            // An X509Store given only a location opens the personal (My) store; read-only access
            // suffices for searching.
            using (X509Store store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = store.Certificates;
                store.Close();

                return collection;
            }
        }

        /// <summary>
        /// None or a null collection gives NoCertificate with a null collection, one gives
        /// Successful, and more gives MultipleCertificates holding all of them.
        /// </summary>
        private CertResponse CreateAndCheckCertResponse(X509Certificate2Collection certificates)
        {
            CertResponse certResponse;

            if (certificates != null)
            {
                if (certificates.Count == 0)
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
                }
                else if (certificates.Count == 1)
                {
                    certResponse = new CertResponse(certificates[0]);
                }
                else if (certificates.Count > 1)
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.MultipleCertificates, certificates);
                }
                else
                {
                    certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
                }
            }
            else
            {
                certResponse = new CertResponse(CertResponse.ErrorStateEnum.NoCertificate, null);
            }

            return certResponse;
        }

        public CertResponse SelectAuthCert()
        {
            // validOnly true keeps only certificates whose chain validates; the find matches the
            // DigitalSignature usage, and CheckKeyContainerName below then demands exactly that
            // usage.
            var certsKeyUsageFiltered = this.certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, "DigitalSignature", true);
            var certsCollection = new X509Certificate2Collection();
            var issuer = "O=TORDEREL eG, C=DE";

            using (var certificateApi = new CertificateApi(this.logger))
            {
                foreach (var cert in certsKeyUsageFiltered)
                {
                    // A substring test on the issuer's distinguished name, so the fixed string may
                    // sit anywhere in it.
                    if (cert.Issuer.Contains(issuer))
                    {
                        if (certificateApi.CheckKeyContainerName(cert))
                        {
                            certsCollection.Add(cert);
                        }
                    }
                }
            }

            return this.CreateAndCheckCertResponse(certsCollection);
        }

        public CertResponse SelectCryptCert(X509Certificate2 authCert)
        {
            // The find matches these two usage bits and CheckKeyContainerName below requires
            // exactly them, as in the sign-in search.
            var certsKeyUsageFiltered = this.certCollectionCurrentUserStore.Find(X509FindType.FindByKeyUsage, (int)X509KeyUsageFlags.KeyEncipherment | (int)X509KeyUsageFlags.DataEncipherment, true);
            var certsCollection = new X509Certificate2Collection();
            var issuerName = string.Empty;
            var issuer = "O=TORDEREL eG, C=DE";

            if (authCert != null)
            {
                // Without a sign-in certificate issuerName stays empty; any candidate passing the
                // issuer test has a non-empty issuer name, so the result is then always
                // NoCertificate.
                issuerName = authCert.IssuerName.Format(false);
            }

            using (var certificateApi = new CertificateApi(this.logger))
            {
                foreach (var cert in certsKeyUsageFiltered)
                {
                    var certIssuer = cert.Issuer;
                    var certIssuerName = cert.IssuerName.Format(false);

                    if (certIssuer.Contains(issuer))
                    {
                        if (certificateApi.CheckKeyContainerName(cert))
                        {
                            // The single-line forms of both issuer names must match ordinally,
                            // tying the encryption certificate to the sign-in certificate's
                            // issuer.
                            if (string.CompareOrdinal(issuerName, certIssuerName) == 0)
                            {
                                certsCollection.Add(cert);
                            }
                        }
                    }
                }
            }

            return this.CreateAndCheckCertResponse(certsCollection);
        }

        // ==================================================
        // public functions
        // ==================================================

        public string GetUserId(X509Certificate2 cert)
        {
            string userId = string.Empty;

            try
            {
                var distinguishedName = cert.SubjectName;
                if (distinguishedName.Name != null)
                {
                    // Takes the text after the first '=' of the first comma-separated part
                    // containing "serialnumber" in any case: "CN=Card User,
                    // SERIALNUMBER=00000000001234567890" gives "00000000001234567890". No match or
                    // any exception gives an empty string.
                    var splitDistinguishedName = distinguishedName.Name.Split(',');
                    foreach (string part in splitDistinguishedName)
                    {
                        if (part.ToLower().Contains("serialnumber"))
                        {
                            // A part without '=' gives IndexOf -1, so Substring(0) returns the
                            // whole part.
                            int i = part.IndexOf("=", StringComparison.Ordinal);
                            userId = part.Substring(i + 1);

                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignored
                userId = string.Empty;
            }

            return userId;
        }

        public string GetCommonName(X509Certificate2 cert)
        {
            string commonName = string.Empty;

            try
            {
                var distinguishedName = cert.SubjectName;
                if (distinguishedName.Name != null)
                {
                    var splitDistinguishedName = distinguishedName.Name.Split(',');
                    foreach (string part in splitDistinguishedName)
                    {
                        // Unlike GetUserId, the test is for "cn" anywhere in a part, so the first
                        // part whose attribute name or value contains those letters in any case is
                        // taken.
                        if (part.ToLower().Contains("cn"))
                        {
                            int i = part.IndexOf("=", StringComparison.Ordinal);
                            commonName = part.Substring(i + 1);

                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignored
                commonName = string.Empty;
            }

            return commonName;
        }

        // ==================================================
        // dispose
        // ==================================================

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose clears the snapshot, and the certificates in it are not
        /// disposed here; the finalizer path only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            if (disposing)
            {
                if (this.certCollectionCurrentUserStore != null)
                {
                    this.certCollectionCurrentUserStore.Clear();
                }
            }

            isDisposed = true;
        }
    }
}
