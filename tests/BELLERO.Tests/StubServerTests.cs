// Tests of the stand-in (replacement) for the outside servers (stubs/Server), which is only for
// running and testing here: the rules the background program's jobs rest on.
using System;
using System.IO;
using System.Net;
using System.Text;
using BELLERO.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELLERO.Tests
{
    public class StubServerTests : IDisposable
    {
        private readonly string folder;
        private readonly string baseAddress;

        public StubServerTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "stubserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "packages", "2.0.0"));
            File.WriteAllText(Path.Combine(folder, "packages", "2.0.0", "update.exe"), "installer");
            string usersFile = Path.Combine(folder, "users.json");
            File.WriteAllText(usersFile, "{\"users\":[{\"id\":\"1\",\"email\":\"alice@example.com\",\"password\":\"a\"},"
                + "{\"id\":\"2\",\"email\":\"bob@example.com\",\"password\":\"b\"}]}");

            StubServer.Start(TestEnvironment.FreePort(), usersFile, Path.Combine(folder, "packages"));
            baseAddress = StubServer.BaseAddress;
        }

        public void Dispose()
        {
            StubServer.Stop();
            Directory.Delete(folder, true);
        }

        private int Post(string path, string user, string password, string body, out string reply)
        {
            var request = (HttpWebRequest)WebRequest.Create(baseAddress + path);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["X-Username"] = user;
            request.Headers["X-Password"] = password;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                reply = reader.ReadToEnd();
                return (int)response.StatusCode;
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            string reply;
            Assert.Equal(401, Post("orchestrator/login?action=loginFromAddin", "alice@example.com", "wrong", "", out reply));
            Assert.StartsWith("Error", reply);
            Assert.Equal(401, Post("orchestrator/viewsMgmt/getViews", "alice@example.com", "wrong", "{}", out reply));

            Assert.Equal(200, Post("orchestrator/login?action=loginFromAddin", "Alice@Example.com", "a", "", out reply));
            Assert.Equal("1", (string)JObject.Parse(reply)["userId"]);
        }

        [Fact]
        public void StalePushUpdateGets403WithNextNumber()
        {
            string reply;
            Post("viewserver/push", "alice@example.com", "a", "{\"fileList\":[{\"filename\":\"f\",\"sequenceNumber\":1,\"data\":\"\",\"type\":0}],"
                + "\"usersPermission\":[{\"mail\":\"bob@example.com\",\"permissionType\":0}]}", out reply);
            JObject created = JObject.Parse(reply);
            Assert.Equal(200, (int)created["statusCode"]);
            Assert.Equal(2, (long)created["nextSeqNumAvailable"]);
            string update = "viewserver/push/" + (string)created["viewId"];

            Post(update, "alice@example.com", "a", "{\"fileList\":[{\"filename\":\"f\",\"sequenceNumber\":2,\"data\":\"\",\"type\":1}]}", out reply);
            Assert.Equal(3, (long)JObject.Parse(reply)["nextSeqNumAvailable"]);

            // The status travels in the body (HTTP 200) so that API.pushUpdate can read it.
            Assert.Equal(200, Post(update, "bob@example.com", "b", "{\"fileList\":[{\"filename\":\"f\",\"sequenceNumber\":2,\"data\":\"\",\"type\":1}]}", out reply));
            JObject stale = JObject.Parse(reply);
            Assert.Equal(403, (int)stale["statusCode"]);
            Assert.Equal(3, (long)stale["nextSeqNumAvailable"]);

            Assert.Equal(404, Post("viewserver/push/unknown", "alice@example.com", "a", "{}", out reply));
        }
    }
}
