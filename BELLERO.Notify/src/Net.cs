using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using BELLERO.Client.Common;
using log4net;

namespace BELLERO.Notify
{
    /// <summary>
    /// HTTP to the servers, UTF-8 JSON both ways. Every address comes from the settings: the
    /// orchestrator is Configurator.config.baseURI, the view and history servers default to its
    /// host. A path is relative to the client's base address, with or without a leading "/".
    /// </summary>
    public static class Net
    {
        private static readonly ILog log = Logger.getLogger();

        private static readonly ConcurrentDictionary<string, HttpClient> viewServers = new ConcurrentDictionary<string, HttpClient>();

        public static HttpClient orchestrator { get; set; } = getTempOrchestrator();

        /// <summary>
        /// The view server of new views: host and port of the orchestrator.
        /// </summary>
        public static string viewServerHostname
        {
            get { return orchestrator?.BaseAddress.Authority; }
        }

        public static HttpClient viewServer
        {
            get { return getViewServerFromUri(viewServerHostname); }
        }

        public static HttpClient historyServer
        {
            get { return orchestrator == null ? null : getViewServerFromUri(viewServerHostname); }
        }

        /// <summary>
        /// A client for the orchestrator of the current settings (the candidate ones during a
        /// login); null while no server is configured.
        /// </summary>
        public static HttpClient getTempOrchestrator()
        {
            Uri baseURI = Configurator.config?.baseURI;
            return baseURI == null ? null : createClient(baseURI);
        }

        /// <summary>
        /// A view server named as "host:port" or "scheme://host:port"; without a scheme the
        /// orchestrator's is used. The product's default server (Configurator.defaultServerAddress,
        /// e.g. the tutorial's) is the server of the settings.
        /// </summary>
        public static HttpClient getViewServerFromUri(string uri)
        {
            if (!uri.Contains("://"))
            {
                uri = (orchestrator?.BaseAddress.Scheme ?? "https") + "://" + uri;
            }
            if (orchestrator != null && new Uri(uri).Host == Configurator.defaultServerAddress)
            {
                uri = orchestrator.BaseAddress.Scheme + "://" + orchestrator.BaseAddress.Authority;
            }
            return viewServers.GetOrAdd(uri.TrimEnd('/') + "/", address => createClient(new Uri(address)));
        }

        private static HttpClient createClient(Uri baseAddress)
        {
            var handler = new HttpClientHandler();
            Config config = Configurator.config;
            if (config != null && config.useProxy)
            {
                handler.UseProxy = true;
                handler.Proxy = new WebProxy(config.proxy + ":" + config.port);
                if (config.useCredentials)
                {
                    handler.Proxy.Credentials = string.IsNullOrEmpty(config.proxy_domain)
                        ? new NetworkCredential(config.proxy_user_name, config.proxy_password)
                        : new NetworkCredential(config.proxy_user_name, config.proxy_password, config.proxy_domain);
                }
            }
            return new HttpClient(handler) { BaseAddress = baseAddress };
        }

        public static string doPostUTF8(HttpClient client, string path, bool authenticate, string json, ref long new_ts, bool isLogin)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(client.BaseAddress, path.TrimStart('/')));
            request.Content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
            if (isLogin)
            {
                request.Headers.Add("X-ENDPOINT", "LOGIN");
            }
            return send(client, request, authenticate, ref new_ts);
        }

        public static string doGetUTF8(HttpClient client, string path, bool authenticate, Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(client.BaseAddress, path.TrimStart('/')));
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }
            long new_ts = 0;
            return send(client, request, authenticate, ref new_ts);
        }

        /// <summary>
        /// A reply other than 2xx throws LanlerioException(status name, e.g. "NotFound"); a
        /// timeout throws TaskCanceledException. new_ts is the server's X-Timestamp.
        /// </summary>
        private static string send(HttpClient client, HttpRequestMessage request, bool authenticate, ref long new_ts)
        {
            if (authenticate)
            {
                request.Headers.Add("X-Username", Configurator.config.user_name);
                request.Headers.Add("X-Password", CommonUtil.DecryptString(Configurator.config.password));
            }
            using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
            {
                string body = Encoding.UTF8.GetString(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                if (!response.IsSuccessStatusCode)
                {
                    log.Error(request.Method + " " + request.RequestUri + " -> " + (int)response.StatusCode + " " + body);
                    throw new LanlerioException(response.StatusCode.ToString());
                }
                IEnumerable<string> values;
                if (response.Headers.TryGetValues("X-Timestamp", out values))
                {
                    long.TryParse(string.Join("", values), out new_ts);
                }
                return body;
            }
        }
    }
}
