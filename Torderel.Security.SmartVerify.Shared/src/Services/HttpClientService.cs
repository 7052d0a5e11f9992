using System;
using System.Net;
using System.Net.Http;
using System.Security;

using Torderel.Security.SmartVerify.Shared.Contract;

using Microsoft.Extensions.Logging;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    /// <summary>
    /// Hands out an HttpClient shaped by the last proxy settings passed to SetProxy; until
    /// SetProxy is called, the proxy is off.
    /// </summary>
    public class HttpClientService : IHttpClientService
    {
        private readonly ILogger<HttpClientService> logger;

        private ProxyMode proxyMode;
        private bool bypassOnLocal;
        private string hostname;
        private string userName;
        private SecureString userPassword;
        private int port;

        /// <inheritdoc />
        public event EventHandler ConfigurationChanged;

        public HttpClientService(ILogger<HttpClientService> logger)
        {
            this.logger = logger;
            HttpClient = CreateHttpClient();
        }

        /// <summary>
        /// Built by CreateHttpClient, and built anew by every SetProxy.
        /// </summary>
        public HttpClient HttpClient { get; private set; }

        /// <summary>
        /// Builds a new client and handler on every call, so a client already created keeps its
        /// proxy after a later SetProxy.
        /// </summary>
        public HttpClient CreateHttpClient()
        {
            logger.LogInformation("{0} ProxyMode: {1}", "CreateHttpClient", proxyMode);

            // SystemProxy leaves the proxy to the system's settings; NoProxy, and Undefined before
            // SetProxy, use no proxy at all.
            if (proxyMode != ProxyMode.CustomProxy)
            {
                return new HttpClient(new HttpClientHandler { UseProxy = proxyMode == ProxyMode.SystemProxy });
            }

            var proxyUri = new UriBuilder
            {
                Host = hostname,
                Port = port,
            };

            var proxy = new WebProxy(proxyUri.Uri, bypassOnLocal);

            // Credentials are only given to the proxy when a non-blank user name is set, so a
            // password alone never reaches the proxy.
            if (!string.IsNullOrWhiteSpace(userName))
            {
                proxy.Credentials = new NetworkCredential(userName, userPassword);
            }

            var clientHandler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = proxy
            };

            return new HttpClient(clientHandler);
        }

        public void SetProxy(
            ProxyMode proxyMode,
            bool bypassProxyOnLocal,
            string proxyHostname,
            int proxyPort,
            string proxyUserName,
            SecureString proxyUserPassword)
        {
            // Only whether a user name is set gets logged, never the name or password.
            logger.LogInformation(
                "{0} ProxyMode: {1} BypassOnLocal: {2} ProxyHostname: {3}:{4} WithCredentials: {5}",
                "SetProxy",
                proxyMode,
                bypassProxyOnLocal,
                proxyHostname,
                proxyPort,
                !string.IsNullOrWhiteSpace(proxyUserName));

            this.proxyMode = proxyMode;
            bypassOnLocal = bypassProxyOnLocal;
            hostname = proxyHostname;
            port = proxyPort;
            userName = proxyUserName;
            userPassword = proxyUserPassword;
            // The new client keeps the bearer token that TmsRestApiService set on the old one, so a
            // post before the next update is still authorized.
            var authorization = HttpClient.DefaultRequestHeaders.Authorization;
            HttpClient = CreateHttpClient();
            HttpClient.DefaultRequestHeaders.Authorization = authorization;

            // Raised after every field is assigned and HttpClient is rebuilt, so a handler sees the
            // new settings.
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
