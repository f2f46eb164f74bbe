/*
 * Each MakeRequest call builds a new HttpWebRequest from the URL, verb and body fixed at
 * construction, so one instance can send the same request more than once. A body is written only
 * for verbs other than GET, and the whole reply is read back as UTF-8 text.
 */
using System.IO;
using System.Net;
using System.Text;

namespace BELLERO.Notify
{
    public enum HttpVerb
    {
        GET, POST, PUT, DELETE
    }

    /// <summary>
    /// One JSON request to a full address, sent as is; the reply text is returned.
    /// </summary>
    public class RestClient
    {
        private readonly string url;
        private readonly HttpVerb method;
        private readonly string body;

        public RestClient(string url, HttpVerb method, string body)
        {
            this.url = url;
            this.method = method;
            this.body = body;
        }

        public string MakeRequest()
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // The enum name is the HTTP method, e.g. HttpVerb.PUT gives "PUT".
            request.Method = method.ToString();
            request.ContentType = "application/json";
            // GetRequestStream throws ProtocolViolationException on a GET request, so a GET never
            // carries a body.
            if (body != null && method != HttpVerb.GET)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            // GetResponse throws WebException on an error status, so text comes back only for a
            // successful reply.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
