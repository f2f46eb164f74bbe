using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using BELLERO.Client.Common;
using BELLERO.Stubs;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BELLERO.AddinTests.InOrder", "BELLERO.AddinTests")]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace BELLERO.AddinTests
{
    /// <summary>
    /// What Office does for an add-in here: one UI thread (a message loop that pumps the WPF
    /// dispatcher for Core.Dispatch and answers the modal forms the jobs open), the replacement
    /// server and the background program with the home folder and the TMPDIR (pipes) of this
    /// process, logged in by the add-in itself. Shared by the add-ins' fixtures.
    /// </summary>
    public sealed class AddinHost
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "home-" + Process.GetCurrentProcess().Id);
        private static AddinHost shared;
        private static int users;

        public readonly int Port;
        public readonly List<string> Messages = new List<string>();
        /// <summary>What to do with the next form of a type (by name) when it opens.</summary>
        public readonly Dictionary<string, Action<Form>> Answers = new Dictionary<string, Action<Form>>();
        /// <summary>The replacement server's requests, one line each: "POST /path -> status".</summary>
        public readonly StringWriter Requests = new StringWriter();
        private readonly Process notify;
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private Control ui;
        private IAsyncResult busy;
        private bool pumping;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        public static AddinHost Acquire()
        {
            lock (typeof(AddinHost))
            {
                shared = shared ?? new AddinHost();
                users++;
                return shared;
            }
        }

        public static void Release(Action shutdown)
        {
            lock (typeof(AddinHost))
            {
                try
                {
                    shared.Run(shutdown);
                }
                finally
                {
                    if (--users == 0)
                    {
                        if (!shared.notify.HasExited)
                            shared.notify.Kill();
                        shared.notify.WaitForExit();
                        StubServer.Stop();
                        shared.ui.BeginInvoke(new Action(Application.ExitThread));
                        shared = null;
                        try
                        {
                            Directory.Delete(Home, true);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }

        private AddinHost()
        {
            ThreadPool.SetMinThreads(32, 32);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StubServer.Start(Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"), null, Requests);
            notify = StartNotify();

            var ready = new ManualResetEvent(false);
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    ui = new Control();
                    ui.CreateControl();
                    var timer = new System.Windows.Forms.Timer { Interval = 20 };
                    timer.Tick += (s, e) => Tick();
                    timer.Start();
                }
                catch (Exception e)
                {
                    failure = e;
                    return;
                }
                finally
                {
                    ready.Set();
                }
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            if (failure != null)
            {
                notify.Kill();
                StubServer.Stop();
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// The background program under a name of its own (it refuses to start beside another
        /// copy of its name, and the other tests' copy may be running), as the README starts it.
        /// </summary>
        private static Process StartNotify()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, folder = Path.Combine(Home, "notify"), name = "AddinTestsNotify";
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(bin, "*.dll"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            File.Copy(Path.Combine(bin, "SpreadSheetSpaceNotify.exe"), Path.Combine(folder, name + ".exe"), true);
            File.Copy(Path.Combine(bin, "SpreadSheetSpaceNotify.exe.config"), Path.Combine(folder, name + ".exe.config"), true);
            File.Copy("/usr/bin/mono-sgen", Path.Combine(folder, name), true);
            Process.Start("chmod", "+x " + Path.Combine(folder, name)).WaitForExit();
            var info = new ProcessStartInfo(Path.Combine(folder, name), "\"" + Path.Combine(folder, name + ".exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            return Process.Start(info);
        }

        /// <summary>
        /// Runs on the UI thread and waits for it (two minutes at most, so that a job blocked on a
        /// background program that is gone fails instead of hanging the run): modal forms opened
        /// meanwhile are answered.
        /// </summary>
        public void Run(Action action)
        {
            Run<object>(() => { action(); return null; });
        }

        public T Run<T>(Func<T> func)
        {
            if (!ui.InvokeRequired)
                return func();
            if (busy != null && !busy.IsCompleted)
                throw new TimeoutException("The UI thread is still busy with an earlier job");
            T result = default(T);
            Exception error = null;
            busy = ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }));
            if (!busy.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("The UI thread is still busy after two minutes");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>
        /// Lets the UI thread work (dispatcher, forms) until condition holds on it.
        /// </summary>
        public bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Run(condition))
                    return true;
                Thread.Sleep(100);
            }
            return Run(condition);
        }

        /// <summary>
        /// The messages shown from now on, while action runs on the UI thread.
        /// </summary>
        public List<string> MessagesOf(Action action)
        {
            int before;
            lock (Messages) before = Messages.Count;
            Run(action);
            Thread.Sleep(300);
            lock (Messages) return Messages.Skip(before).ToList();
        }

        private void Tick()
        {
            if (pumping)
                return;
            pumping = true;
            try
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
                Dispatcher.PushFrame(frame);
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !seen.Contains(f)).ToList())
                {
                    seen.Add(form);
                    Answer(form);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("UI thread: " + e);
            }
            finally
            {
                pumping = false;
            }
        }

        /// <summary>
        /// The user answers a form: as the test asked, else a message box is read and confirmed,
        /// the welcome form closed without the tutorial.
        /// </summary>
        private void Answer(Form form)
        {
            string type = form.GetType().Name;
            Action<Form> answer;
            if (Answers.TryGetValue(type, out answer))
            {
                Answers.Remove(type);
            }
            else if (type == "CustomMessageBox" || type == "MessageBoxForm")
            {
                string text = string.Join(" ", All(form).Where(c => (c is Label || c is LinkLabel) && c.Visible && c.Text != "").Select(c => c.Text));
                if (text == "")
                    text = string.Join(" ", form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form)));
                lock (Messages) Messages.Add(text.Trim());
                answer = f => All(f).OfType<Button>().First(b => b.Visible).PerformClick();
            }
            else if (type == "WelcomeForm")
            {
                lock (Messages) Messages.Add(type);
                answer = f =>
                {
                    foreach (CheckBox box in All(f).OfType<CheckBox>())
                        box.Checked = false;
                    f.Close();
                };
            }
            else
            {
                lock (Messages) Messages.Add(type);
                return;
            }
            form.BeginInvoke(answer, form);
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// A call of the replacement server's HTTP API as a user (bob plays the other side).
        /// </summary>
        public JObject Server(string path, object body, string user = "bob")
        {
            using (var client = new WebClient())
            {
                client.Headers["X-Username"] = user + "@example.com";
                client.Headers["X-Password"] = user + "-password";
                client.Headers["Content-Type"] = "application/json";
                return JObject.Parse(client.UploadString("http://127.0.0.1:" + Port + "/" + path, JsonConvert.SerializeObject(body)));
            }
        }

        /// <summary>
        /// Bob sends a view (id null: a new one, for alice) or its next version, with cells as the
        /// add-ins write them; returns the view id.
        /// </summary>
        public string PushAsBob(string id, string description, params string[][] cells)
        {
            long seq = id == null ? 0 : (long)Server("viewserver/pull", new { id, viewServer = "127.0.0.1:" + Port, seqNum = 0 })["seqNum"] + 1;
            string content = string.Join("\x1e", cells.Select(row => string.Join("\x1f", row)));
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { honey_ballooning = false, keys = (object)null, data = content, algorithm = 0 })));
            JObject reply = Server("viewserver/push/" + id, new
            {
                id, viewServer = "127.0.0.1:" + Port, description,
                usersPermission = new[] { new { mail = "alice@example.com", permissionType = (int)ViewPermissionType.READ } },
                fileList = new[] { new { filename = "data", sequenceNumber = seq, data, type = (int)FileType.FULL } },
                metadata = JsonConvert.SerializeObject(new Metadata(false, false, cells.Length, cells[0].Length, ExcelType.SPREADSHEET, false))
            });
            Assert.Equal(200, (int)reply["statusCode"]);
            return (string)reply["viewId"];
        }

        /// <summary>
        /// The text of a view's last version on the server, as bob pulls it.
        /// </summary>
        public string Pull(string id, string user = "bob")
        {
            JObject view = Server("viewserver/pull", new { id, viewServer = "127.0.0.1:" + Port, seqNum = 0 }, user);
            var text = new StringBuilder();
            foreach (JToken file in (JArray)view["fileList"] ?? new JArray())
            {
                string data = (string)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)file["data"])))["data"];
                text.Append(data.Replace('\x1f', ',').Replace('\x1e', ';'));
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// A ribbon control as Office hands it to the callbacks.
    /// </summary>
    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
        public string Tag { get { return ""; } }
        public object Context { get { return null; } }
    }

    /// <summary>
    /// The loaded ribbon Office gives to the add-in's onLoad callback.
    /// </summary>
    public class LoadedRibbon : IRibbonUI
    {
        public int Invalidations;
        public void Invalidate() { Invalidations++; }
        public void InvalidateControl(string ControlID) { Invalidations++; }
    }

    /// <summary>
    /// The jobs of one add-in run in the order they are written: each starts from where the one
    /// before left the add-in (signed in, objects published ...). The add-ins one after the other
    /// by name: Excel's first start finds no account, which the settings classes (one per
    /// process) keep after a PowerPoint sign-in.
    /// </summary>
    public class InOrder : ITestCaseOrderer, ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }
}
