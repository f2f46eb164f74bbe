/*
 * Runs the background notification program in its own folder and home, against a local test server
 * on a free port, and drives it over named pipes the same way the add-ins do. NotifyProgram is a
 * class fixture that the tests share; a background thread fills its Notifications list from the
 * outgoing pipe. The tests send JSON request lines and read one-line replies. To act as a second
 * user, they push straight to the server over HTTP. Views and subscriptions therefore pile up
 * across the tests, so each test makes its own view and looks things up by view id or unique
 * description.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BELLERO.Client.Common;
using BELLERO.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BELLERO.Tests
{
    /// <summary>
    /// The background program started as the README says (its named launcher, its own home),
    /// logged in as alice against the replacement server; the tests play the add-ins on its pipes.
    /// </summary>
    public class NotifyProgram : IDisposable
    {
        /// <summary>
        /// The program's settings and view files go under this home, kept apart from the test
        /// process's own home.
        /// </summary>
        public readonly string Home = TestEnvironment.NewFolder("notify-home");
        public readonly string Folder = TestEnvironment.NewFolder("notify-bin");
        public readonly int Port = TestEnvironment.FreePort();
        public readonly List<string> Notifications = new List<string>();
        public Process Program;
        /// <summary>
        /// Volatile so that the reader thread sees the stop flag that Dispose sets.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Order matters: the server must be listening before the program starts, and the program
        /// must answer on its pipe before the login is sent.
        /// </summary>
        public NotifyProgram()
        {
            // The replacement server answers on the thread pool of this process.
            ThreadPool.SetMinThreads(32, 32);
            TestEnvironment.Install("SpreadSheetSpaceNotify", Folder);
            StartServer();
            Program = Start();
            // Each try waits up to one second to connect, and the program is given twenty seconds
            // to come up before the fixture fails.
            Assert.True(TestEnvironment.WaitFor(() => Request(new ClientRequest(SSSGetType.USER_FEATURES), "Client2Notify", 1000) != null, 20000));
            Assert.Equal("1", Login("alice@example.com", "alice-password"));
            new Thread(ReadNotifications) { IsBackground = true }.Start();
        }

        public void StartServer()
        {
            StubServer.Start(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"), null);
        }

        public Process Start()
        {
            // The launcher copy is run with the exe path as its argument, so the process takes the
            // launcher's name, which the single-instance test looks up.
            var info = new ProcessStartInfo(Path.Combine(Folder, "SpreadSheetSpaceNotify"), "\"" + Path.Combine(Folder, "SpreadSheetSpaceNotify.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // HOME and XDG_CONFIG_HOME point at this fixture's home, so the settings file lands
            // under Home/.config, where the login test reads it.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            return Process.Start(info);
        }

        public void Kill()
        {
            if (!Program.HasExited)
            {
                Program.Kill();
                Program.WaitForExit(10000);
            }
        }

        public string Login(string user, string password)
        {
            var login = new ClientLogin(null, "127.0.0.1", Port, false, false, false, "", false, user, password, null, 0, null, null, null);
            // The login details travel as a JSON string inside the request; a reply of "1" counts
            // as success in these tests.
            return Request(new ClientLoginRequest(SSSGetType.LOGIN, JsonConvert.SerializeObject(login)));
        }

        /// <summary>
        /// One request line and its reply over a new connection, as the add-ins do; null when the
        /// program does not answer in time.
        /// </summary>
        public string Request(ClientRequest request, string pipe = "Client2Notify", int timeoutMs = 20000)
        {
            try
            {
                // The program listens on pipes named after the current user, followed by a dash
                // and the pipe name.
                using (var client = new NamedPipeClientStream(".", Environment.UserName + "-" + pipe, PipeDirection.InOut))
                {
                    client.Connect(timeoutMs);
                    // AutoFlush sends the line before the reply is read; without it both ends
                    // would wait on each other.
                    new StreamWriter(client) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(request));
                    return new StreamReader(client).ReadLine();
                }
            }
            catch (Exception)
            {
                // A connect timeout, a closed pipe or any other failure comes back as null, and
                // the startup wait polls on that.
                return null;
            }
        }

        /// <summary>
        /// Connects again each time the program closes the pipe, and stores each line until Dispose
        /// sets the flag.
        /// </summary>
        private void ReadNotifications()
        {
            while (!disposed)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", Environment.UserName + "-Notify2Client", PipeDirection.In))
                    {
                        client.Connect(1000);
                        var reader = new StreamReader(client);
                        // The list is locked because test threads read it through LastNotification
                        // while this thread appends to it.
                        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                            lock (Notifications) Notifications.Add(line);
                    }
                }
                catch (Exception)
                {
                    // The program is not listening yet or has gone away; short pauses keep the
                    // retry loop from spinning.
                    Thread.Sleep(200);
                }
            }
        }

        public string Log()
        {
            // ReadWrite sharing lets the file be read while the program still has it open for
            // writing.
            using (var stream = new FileStream(Path.Combine(Path.GetTempPath(), Common.notifyLogFilename), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }

        public void Dispose()
        {
            // The flag is set first so that the reader thread stops retrying once the program is
            // killed.
            disposed = true;
            Kill();
            StubServer.Stop();
        }
    }

    /// <summary>
    /// All tests here share one program and one server, and each builds its own views.
    /// </summary>
    public class NotifyTests : IClassFixture<NotifyProgram>
    {
        private readonly NotifyProgram notify;
        private readonly string viewServer;

        public NotifyTests(NotifyProgram notify)
        {
            this.notify = notify;
            viewServer = "127.0.0.1:" + notify.Port;
        }

        private PushRequest NewPush(string id, long seq, string content, params string[] recipients)
        {
            string file = Path.Combine(notify.Home, Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, content);
            // A null id means a new view, so no view server is sent; a given id sends an update to
            // this fixture's server. The content goes out as a single cell file, named data, with
            // the given sequence number, and the description is made unique so it can be found in
            // logs and lists.
            return new PushRequest(id, id == null ? null : viewServer, new List<FileDescriptor>(), new List<FileDescriptor> { new FileDescriptor(file, "data", seq, FileType.CELL) },
                "1", recipients.Select(m => new UserPermissionWs(m, ViewPermissionType.READ)).ToList(), "view " + Guid.NewGuid().ToString("N"), true, "{\"excelType\":\"VIEW\"}", ClientType.EXCEL, ViewState.NONE);
        }

        private PushResponse Push(string id, long seq, string content, params string[] recipients)
        {
            PushRequest request = NewPush(id, seq, content, recipients);
            // The request type follows the same rule: creation for a null id, otherwise an update
            // of that view.
            string reply = notify.Request(new ClientPushRequest(id == null ? SSSGetType.DIRECT_PUSH : SSSGetType.DIRECT_UPDATE_PUSH, request));
            return JsonConvert.DeserializeObject<PushResponse>(reply);
        }

        /// <summary>
        /// Another user (bob, a recipient) sends a version, or a new view for alice (id null),
        /// straight to the view server; returns the view id.
        /// </summary>
        private string PushAsBob(string id, long seq, string content)
        {
            // The file content is wrapped in JSON and Base64-encoded, then posted to the server's
            // push endpoint under the other user's credentials, bypassing the program entirely.
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { honey_ballooning = false, keys = (object)null, data = content, algorithm = 0 })));
            string body = JsonConvert.SerializeObject(new { id, viewServer, usersPermission = new[] { new { mail = "alice@example.com", permissionType = 0 } },
                fileList = new[] { new { filename = "data", sequenceNumber = seq, data, type = 4 } } });
            using (var client = new WebClient())
            {
                client.Headers["X-Username"] = "bob@example.com";
                client.Headers["X-Password"] = "bob-password";
                JObject reply = JObject.Parse(client.UploadString("http://127.0.0.1:" + notify.Port + "/viewserver/push/" + id, body));
                Assert.Equal(200, (int)reply["statusCode"]);
                return (string)reply["viewId"];
            }
        }

        private string Generic(SSSGetType type, object body, string pipe = "Client2Notify")
        {
            // A body that is already a string is sent as it is; any other object is serialized to
            // JSON first.
            return notify.Request(new GenericRequest(type, body as string ?? JsonConvert.SerializeObject(body)), pipe);
        }

        [Fact]
        public void RunsOnceAndIsFoundByName()
        {
            Assert.Contains(Process.GetProcessesByName("SpreadSheetSpaceNotify"), p => p.Id == notify.Program.Id);
            // Starting a second copy must end by itself within thirty seconds and report the
            // running one on standard output.
            using (Process second = notify.Start())
            {
                Assert.True(second.WaitForExit(30000));
                Assert.Contains("Already running", second.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void LoginKeepsTheAccountInTheSettings()
        {
            Assert.Equal("1", notify.Login("alice@example.com", "alice-password"));
            // The settings file sits in the fixture's config folder, and its baseURI is the
            // orchestrator path on the fixture's port, ending in a slash.
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(notify.Home, ".config", "SpreadSheetSpace.2.0.config")));
            Assert.Equal("alice@example.com", (string)settings["user_name"]);
            Assert.Equal("http://127.0.0.1:" + notify.Port + "/orchestrator/", (string)settings["baseURI"]);
            Assert.Contains("sync", notify.Request(new ClientRequest(SSSGetType.USER_FEATURES)));
        }

        [Fact]
        public void PublishesUpdatesListsAndPullsAView()
        {
            PushResponse created = Push(null, 0, "a,b\n1,2\n");
            Assert.Equal(200, created.statusCode);
            Assert.Contains(created.viewId, Generic(SSSGetType.OBJECT_LIST_OWNED, new { offset = 0, fetch = 100 }));
            // The update uses the sequence number that the creation reply offered as the next free
            // one.
            Assert.Equal(200, Push(created.viewId, created.nextSeqNumAvailable, "a,b\n3,4\n").statusCode);

            // The pull reply names a local file that holds the latest version, not the first one.
            var pull = JObject.Parse(notify.Request(new ClientPullRequest(SSSGetType.DIRECT_PULL, new PullRequest(created.viewId, created.viewServer, null, 0))));
            Assert.Equal("a,b\n3,4\n", File.ReadAllText((string)pull["fileName"]));

            // A view that another user creates for the logged-in user shows up in OBJECT_LIST, the
            // list of received views.
            string received = PushAsBob(null, 0, "y\n");
            Assert.Contains(received, Generic(SSSGetType.OBJECT_LIST, new { offset = 0, fetch = 100 }));
        }

        [Fact]
        public void SubscriberHearsOfAnotherUsersVersion()
        {
            PushResponse created = Push(null, 0, "v1\n", "bob@example.com");
            Assert.Equal("OK", notify.Request(new ClientSubscribeRequest(SSSGetType.SUBSCRIBE, created.viewId, created.viewServer, ObjType.VIEW)));
            PushAsBob(created.viewId, 2, "v2 from bob\n");

            string update = null;
            // Only a notification that names this view and sequence 2 counts, since other tests
            // add lines to the same shared list.
            Assert.True(TestEnvironment.WaitFor(() => (update = LastNotification(created.viewId, "\"seqNum\":2")) != null, 60000));
            Assert.Equal("v2 from bob\n", File.ReadAllText((string)JObject.Parse(update)["message"]["fileName"]));
        }

        /// <summary>
        /// Returns the most recent line that contains every given part, or null if none does.
        /// </summary>
        private string LastNotification(params string[] parts)
        {
            lock (notify.Notifications)
                return notify.Notifications.LastOrDefault(n => parts.All(n.Contains));
        }

        [Fact]
        public void LocksSharingAndGivesTheAddressBookOnBothPipes()
        {
            // An add-in that connects and leaves without a request does not end the program.
            foreach (string pipe in new[] { "Client2Notify", "PPT2Notify" })
                using (var client = new NamedPipeClientStream(".", Environment.UserName + "-" + pipe, PipeDirection.InOut))
                    client.Connect(20000);
            // The pause gives the program time to handle both empty connections before the test
            // checks that it is still running.
            Thread.Sleep(1000);
            Assert.False(notify.Program.HasExited);
            PushResponse created = Push(null, 0, "a\n", "bob@example.com");
            var sharing = new ViewSharing(created.viewId, created.viewServer, "1", created.viewId, created.viewServer);
            // A lock reply carries the locker's id, "1" here, and after a release that field is
            // null.
            Assert.Equal("1", (string)JObject.Parse(Generic(SSSGetType.LOCK, sharing))["locker_id"]);
            Assert.Null((string)JObject.Parse(Generic(SSSGetType.RELEASE, sharing))["locker_id"]);
            Assert.Contains("bob@example.com", notify.Request(new ClientRequest(SSSGetType.ADDRESS_BOOK)));
            // The PowerPoint pipe answers the same list request as the Excel pipe.
            Assert.Contains("totalViews", Generic(SSSGetType.OBJECT_LIST, new { offset = 0, fetch = 10 }, "PPT2Notify"));
        }

        [Fact]
        public void StaleSequenceNumberIsRefused()
        {
            PushResponse created = Push(null, 0, "a\n");
            // If the creation reported N as the next sequence number, pushing N-1 is refused with
            // 403, and the reply still offers N.
            PushResponse stale = Push(created.viewId, created.nextSeqNumAvailable - 1, "b\n");
            Assert.Equal(403, stale.statusCode);
            Assert.Equal(created.nextSeqNumAvailable, stale.nextSeqNumAvailable);
        }

        [Fact]
        public void SubscriptionsAreCounted()
        {
            PushResponse created = Push(null, 0, "a\n");
            var subscribe = new ClientSubscribeRequest(SSSGetType.SUBSCRIBE, created.viewId, created.viewServer, ObjType.VIEW);
            var unsubscribe = new ClientUnsubscribeRequest(SSSGetType.UNSUBSCRIBE, created.viewId, created.viewServer);
            Assert.Equal("OK", notify.Request(subscribe));
            Assert.Equal("OK", notify.Request(subscribe));
            Assert.Equal("OK", notify.Request(unsubscribe));
            Assert.Equal("OK", notify.Request(unsubscribe));
            // Two subscriptions need two unsubscriptions; a third finds none left and gets NOK.
            Assert.Equal("NOK", notify.Request(unsubscribe));
        }

        /// <summary>
        /// A creation and its update waiting in the saved outgoing queue while the server is down
        /// stay there and are sent once each when the server is back. An element whose unlock is
        /// sent keeps its suspended push, and is then passed over.
        /// </summary>
        [Fact]
        public void OutgoingOperationWaitsForTheServer()
        {
            // Server and program both go down first, so the queue file can be written before the
            // program reads it at start.
            StubServer.Stop();
            notify.Kill();
            PushRequest push = NewPush(null, 0, "queued\n"), update = NewPush(null, 1, "updated\n"), held = NewPush(null, 0, "held\n");
            push.localId = Guid.NewGuid().ToString();
            push.requestId = Guid.NewGuid().ToString();
            update.requestId = Guid.NewGuid().ToString();
            // Sharing the description ties both operations to one view, so the log lines checked
            // below name the same description.
            update.description = push.description;
            // This queue element holds a suspended creation followed by an unlock for a view named
            // shared; the next element holds a creation and its update.
            var suspended = new JObject
            {
                ["localId"] = Guid.NewGuid().ToString(), ["userId"] = "1", ["nextSeqNumAvailable"] = -1,
                ["outgoingOperations"] = new JArray(new JObject { ["operationType"] = (int)SSSGetType.PushView, ["pushRequest"] = JObject.FromObject(held), ["suspended"] = true },
                    new JObject { ["operationType"] = (int)SSSGetType.UnlockView, ["viewSharing"] = JObject.FromObject(new ViewSharing("shared", viewServer, "1", "shared", viewServer)) })
            };
            var element = new JObject
            {
                ["localId"] = push.localId, ["userId"] = "1", ["nextSeqNumAvailable"] = -1,
                ["outgoingOperations"] = new JArray(new JObject { ["operationType"] = (int)SSSGetType.PushView, ["pushRequest"] = JObject.FromObject(push) },
                    new JObject { ["operationType"] = (int)SSSGetType.PushUpdate, ["pushRequest"] = JObject.FromObject(update) })
            };
            // The queue path is the shared file path moved into the fixture's home, under the
            // folder for user id "1".
            string queue = Path.Combine(CommonUtil.file_path.Replace(TestEnvironment.Home, notify.Home), "1", "outgoingQueue.sss");
            File.WriteAllText(queue, new JArray(suspended, element).ToString());
            try
            {
                notify.Program = notify.Start();
                // While the server is down, the queue must still hold the creation and no 200
                // status may have been recorded.
                Thread.Sleep(3000);
                Assert.Contains(push.description, File.ReadAllText(queue));
                Assert.DoesNotContain("\"statusCode\":200", File.ReadAllText(queue));
            }
            finally
            {
                // Done in finally so that later tests still have a server even if the checks above
                // fail.
                notify.StartServer();
            }
            Assert.True(TestEnvironment.WaitFor(() => notify.Log().Contains(push.description + " has been created."), 20000));
            Assert.True(TestEnvironment.WaitFor(() => notify.Log().Contains(push.description + " has been updated."), 20000));
            // Once both operations are sent, their 200 replies are written back into the queue
            // file.
            Assert.Contains("\"statusCode\":200", File.ReadAllText(queue));
            Assert.Contains(push.description, Generic(SSSGetType.OBJECT_LIST_OWNED, new { offset = 0, fetch = 100 }));
            Assert.Contains(held.description, File.ReadAllText(queue));
            // The held push's description remains in the queue, but no sharing_id text does.
            Assert.DoesNotContain("\"sharing_id\"", File.ReadAllText(queue));
        }
    }
}
