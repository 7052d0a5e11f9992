/*
 * Hands out access tokens asynchronously, takes the X509 certificate to use, and revokes tokens,
 * reporting the result as a bool.
 */
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IAuthenticationTokenService
    {
        Task<string> GetAccessTokenAsync();

        void SetCertificate(X509Certificate2 x509Certificate2);

        Task<bool> RevokeTokensAsync();
    }
}
