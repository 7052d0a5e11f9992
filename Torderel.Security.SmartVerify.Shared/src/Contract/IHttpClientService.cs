/*
 * Exposes an HttpClient and sets its proxy from a mode, a local-bypass flag, host, port, user name
 * and a SecureString password.
 */
using System.Net.Http;
using System.Security;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IHttpClientService
    {
        HttpClient HttpClient { get; }

        void SetProxy(ProxyMode proxyMode, bool bypassProxyOnLocal, string proxyHostname, int proxyPort, string proxyUserName, SecureString proxyUserPassword);
    }
}
