/*
 * Sends the current version to the server's upgrade endpoint and returns the reply. doPostUTF8
 * builds an HttpClient from the shared Configurator.config, optionally through a proxy. It posts
 * the version as UTF-8 JSON with the login in custom headers and blocks until the answer arrives.
 * Any failure, including a missing base address or a non-success status, is logged and turns into
 * a null return.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net;
using Newtonsoft.Json;
using log4net;

namespace BELLERO.Upgrade
{
    class Net
    {
        private static ILog log = Logger.getLogger();

        public static Version doPostUTF8(Version version)
        {
            try {
                HttpClientHandler handler = new HttpClientHandler();

                if (Configurator.config.useProxy)
                {
                    handler.UseProxy = true;
                    handler.Proxy = new WebProxy(Configurator.config.proxy + ":" + Configurator.config.port);

                    if (Configurator.config.useCredentials)
                    {
                        // Only an empty string picks the credential without a domain; the
                        // constructor's default of null goes to the form with a domain.
                        if (Configurator.config.proxy_domain == "")
                        {
                            handler.Proxy.Credentials = new NetworkCredential(Configurator.config.proxy_user_name, Configurator.config.proxy_password);
                        }
                        else
                        {
                            handler.Proxy.Credentials = new NetworkCredential(Configurator.config.proxy_user_name, Configurator.config.proxy_password, Configurator.config.proxy_domain);
                        }
                    }
                }

                HttpClient httpClient;
                httpClient = new HttpClient(handler);

                
                if (Configurator.config.baseURI != null)
                {
                    httpClient.BaseAddress = new Uri(Configurator.config.baseURI.ToString());
                }
                else
                {
                    log.Error("error in doPostUTF8");
                    throw new Exception("Error during upgrade, orchestrator url not configured");
                }

                var requestMessage = new HttpRequestMessage();
                // ServicePointManager is application-wide, so this affects every later connection
                // in the process, and the flags are only ever added here, never cleared.
                if (Configurator.config.httpProtocol) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                requestMessage.RequestUri = new Uri(httpClient.BaseAddress + "upgrade");
                requestMessage.Method = HttpMethod.Post;

                requestMessage.Content = new StringContent(JsonConvert.SerializeObject(version), Encoding.UTF8, "application/json");
                requestMessage.Headers.Add("X-ENDPOINT", "UPGRADE");

                requestMessage.Headers.Add("X-Username", Configurator.config.user_name);
                requestMessage.Headers.Add("X-Password", Configurator.DecryptString(Configurator.config.password));

                // Reading .Result blocks this thread until the response arrives.
                HttpResponseMessage httpResponse = httpClient.SendAsync(requestMessage).Result;

                if (httpResponse.IsSuccessStatusCode)
                {
                    // Fai qualcosa con la risposta del server            
                    var login = httpResponse.Content.ReadAsStringAsync().Result;

                    return JsonConvert.DeserializeObject<Version>(login);
                }
                else
                {
                    log.Error("Exception in doPostUTF81");
                    throw new Exception("WebException, status Code: " + httpResponse.StatusCode);
                }
            }
            catch (Exception e)
            {
                log.Error("Error in doPostUTF8: " + e.ToString());
            }
            return null;
        }
    }
}
