/*
 * Carries a certificate's key container, provider name, provider type and key spec, from which its
 * private key is opened.
 */
using static Torderel.Security.SmartVerify.SmartCard.CertificateApi;

namespace Torderel.Security.SmartVerify.SmartCard
{
    internal class KeyProviderInfo
    {
        public string KeyContainerName { get; set; }
        public string ProviderName { get; set; }
        public uint ProviderType { get; set; }
        public KeyNumber KeySpec { get; set; }
    }
}
