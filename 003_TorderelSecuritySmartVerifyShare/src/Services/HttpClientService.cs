using System;
using System.Net;
using System.Net.Http;

using Torderel.Security.SmartVerify.Shared.Contract;

using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    /// <summary>
    /// Hands out HttpClient instances shaped by the last proxy settings passed to SetProxy; until
    /// SetProxy is called, the proxy is off.
    /// </summary>
    public class HttpClientService : IHttpClientService
    {
        private readonly ILogger<HttpClientService> logger;

        private bool proxyEnabled;
        private bool bypassOnLocal;
        private string hostname;
        private string userName;
        private string userPassword;
        private int port;

        /// <inheritdoc />
        public event EventHandler ConfigurationChanged;

        public HttpClientService(ILogger<HttpClientService> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Builds a new client and handler on every call, so a client already created keeps its
        /// proxy after a later SetProxy.
        /// </summary>
        public HttpClient CreateHttpClient()
        {
            logger.LogInformation("CreateHttpClient", "UseProxy: {0}", proxyEnabled);

            if (!proxyEnabled)
            {
                return new HttpClient();
            }

            var proxyUri = new UriBuilder
            {
                Host = hostname,
                Port = port,
                UserName = userName,
            };

            // The password is only put into the proxy URI when a non-blank user name is set, so a
            // password alone never reaches the proxy.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                proxyUri.Password = userPassword;
            }

            var proxy = new WebProxy(proxyUri.Uri, bypassOnLocal);

            var clientHandler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = proxy
            };

            return new HttpClient(clientHandler);
        }

        public void SetProxy(
            bool useProxy,
            bool bypassProxyOnLocal,
            string proxyHostname,
            int proxyPort,
            string proxyUserName,
            string proxyUserPassword)
        {
            // Only whether a user name is set gets logged, never the name or password.
            logger.LogInformation(
                "{0} UseProxy: {1} BypassOnLocal: {2} ProxyHostname: {3}:{4} WithCredentials: {5}",
                "SetProxy",
                useProxy,
                bypassProxyOnLocal,
                proxyHostname,
                proxyPort,
                !string.IsNullOrWhiteSpace(proxyUserName));

            proxyEnabled = useProxy;
            bypassOnLocal = bypassProxyOnLocal;
            hostname = proxyHostname;
            port = proxyPort;
            userName = proxyUserName;
            userPassword = proxyUserPassword;

            // Raised after every field is assigned, so a handler that calls CreateHttpClient sees
            // the new settings.
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
