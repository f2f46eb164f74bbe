/*
 * Runs the upgrader as a real program against a local server. Each test gets a fresh install root
 * and free port, writes settings that point at that port along with a version file in the root,
 * and starts the upgrader from root/Upgrade under its own process name. The server is either
 * StubServer, serving a compiled 2.0 package, or a one-shot HttpListener returning a crafted zip.
 * Results are read from a trace file the package writes, from the upgrader's log, and from process
 * lists. Dispose then kills the upgrader and stops the stub.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using BELLERO.Client.Common;
using BELLERO.ClientVSTO;
using BELLERO.Stubs;
using Ionic.Zip;
using Newtonsoft.Json;
using Xunit;

namespace BELLERO.Tests
{
    /// <summary>
    /// The upgrader runs as a program, installed in root/Upgrade, against a server on this machine.
    /// </summary>
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root and port.
        /// </summary>
        private readonly string root = TestEnvironment.NewFolder("install");
        private readonly int port = TestEnvironment.FreePort();
        private Process upgrader;

        public void Dispose()
        {
            if (upgrader != null && !upgrader.HasExited)
                upgrader.Kill();
            // Called after every test, including those that never started the stub.
            StubServer.Stop();
        }

        private string StartUpgrader(string actualVersion)
        {
            // Same password encryption the upgrader decrypts in CommonTests; the URL targets this
            // test's port.
            Config config = CommonTests.NewConfig("http://127.0.0.1:" + port + "/orchestrator/", "alice@example.com", CommonUtil.EncryptString("alice-password"));
            Configurator.Save(config);
            // The installed version sits in root, one level above the Upgrade folder the upgrader
            // runs from.
            File.WriteAllText(Path.Combine(root, "SpreadSheetSpace.version"), actualVersion);
            string folder = Path.Combine(root, "Upgrade");
            Directory.CreateDirectory(folder);
            upgrader = TestEnvironment.StartNamed("SpreadSheetSpaceUpgrade", folder);
            // Returns the log path only; the file may not exist yet, hence the File.Exists checks
            // in callers.
            return Path.Combine(folder, Common.upgradeLogFilename);
        }

        private void StartServer()
        {
            // Packages live in a sibling of root, so root only gains what the upgrader itself
            // writes.
            string packages = Path.Combine(root, "..", Path.GetFileName(root) + "-packages");
            string package = Path.Combine(packages, "2.0");
            Directory.CreateDirectory(package);
            CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(package, "update.exe") };
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class Update { static void Main(string[] args) { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, \"installed.txt\"), string.Join(\" \", args)); } }");
            Assert.False(built.Errors.HasErrors);
            StubServer.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json"), packages);
        }

        [Fact]
        public void ANewVersionIsDownloadedExtractedAndInstalled()
        {
            StartServer();
            StartUpgrader("1.0");
            // The trace is expected in root/2.0, so the package must be extracted there and run
            // from there.
            string trace = Path.Combine(root, "2.0", "installed.txt");
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(trace), 30000));
            // Exactly one argument, "/S".
            Assert.Equal("/S", File.ReadAllText(trace));
        }

        [Fact]
        public void TheSameVersionIsLeftAlone()
        {
            StartServer();
            string log = StartUpgrader("2.0");
            // ReadShared is used because the upgrader may still hold the log open; the missing
            // root/2.0 folder then shows nothing was extracted.
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(log) && ReadShared(log).Contains("Same version"), 30000));
            Assert.False(Directory.Exists(Path.Combine(root, "2.0")));
        }

        [Fact]
        public void AnEntryOutsideTheInstallationIsRefused()
        {
            HttpListener listener = new HttpListener();
            // Same port as the saved settings, so this listener stands in for the server for one
            // request.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(ar =>
            {
                HttpListenerContext context = listener.EndGetContext(ar);
                MemoryStream zip = new MemoryStream();
                using (ZipFile file = new ZipFile())
                {
                    // An entry name that climbs one folder out of wherever the zip is extracted.
                    file.AddEntry("../outside.txt", "x");
                    file.Save(zip);
                }
                // Reply with a newer required version, the zip as base64, and status 1.
                byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { actualVersion = "1.0", requiredVersion = "2.0", upgradeFile = Convert.ToBase64String(zip.ToArray()), status = 1 }));
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }, null);
            try
            {
                string log = StartUpgrader("1.0");
                Assert.True(TestEnvironment.WaitFor(() => File.Exists(log) && ReadShared(log).Contains("entry outside the installation directory"), 30000));
                // The file must not appear above the install root.
                Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void KeepAliveStartsTheBackgroundProgram()
        {
            string installed = InstallNotify();
            try
            {
                StartUpgrader("1.0");
                // Exactly one notify process, started by the upgrader from the version folder
                // InstallNotify prepared.
                Assert.True(TestEnvironment.WaitFor(() => Process.GetProcessesByName("SpreadSheetSpaceNotify").Length == 1, 30000));
            }
            finally
            {
                // Kill and clean up even on failure, so later tests see no leftover notify
                // process.
                StopNotify(installed);
            }
        }

        /// <summary>
        /// The settings form's "Restart the notification service" link starts the installed
        /// background program under its own name, and its pipes open.
        /// </summary>
        [Fact]
        public void TheSettingsLinkStartsTheInstalledBackgroundProgram()
        {
            // A private TMPDIR makes the pipe files of the started program land in a folder this
            // test can count.
            string installed = InstallNotify(), pipes = TestEnvironment.NewFolder("pipes"), tmp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", pipes);
            try
            {
                using (ConfigureClientForm form = new ConfigureClientForm())
                    typeof(ConfigureClientForm).GetMethod("linkLabel1_LinkClicked_1", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, null });
                // One Client2Notify pipe file means the started program opened its pipe.
                Assert.True(TestEnvironment.WaitFor(() => Directory.GetFiles(pipes, "CoreFxPipe_*-Client2Notify").Length == 1, 30000));
                Assert.Single(Process.GetProcessesByName("SpreadSheetSpaceNotify"));
            }
            finally
            {
                // TMPDIR is restored so later tests and processes use the usual temp folder.
                Environment.SetEnvironmentVariable("TMPDIR", tmp);
                StopNotify(installed);
            }
        }

        /// <summary>
        /// The background program installed as the upgrader's keep-alive finds it: version 1.0
        /// in the user's application data.
        /// </summary>
        private static string InstallNotify()
        {
            // Home/.config is the XDG_CONFIG_HOME that TestEnvironment sets, and that is where
            // this version folder is placed.
            string installed = Path.Combine(TestEnvironment.Home, ".config", "ZALVOZO", "SpreadSheetSpace");
            Directory.CreateDirectory(Path.Combine(installed, "1.0"));
            TestEnvironment.Install("SpreadSheetSpaceNotify", Path.Combine(installed, "1.0"));
            File.WriteAllText(Path.Combine(installed, "SpreadSheetSpace.version"), "1.0");
            return installed;
        }

        private static void StopNotify(string installed)
        {
            // Removes the version file, then kills every process with that name, including any not
            // started by this test.
            File.Delete(Path.Combine(installed, "SpreadSheetSpace.version"));
            foreach (Process notify in Process.GetProcessesByName("SpreadSheetSpaceNotify"))
                notify.Kill();
        }

        private static string ReadShared(string file)
        {
            // Opens with FileShare.ReadWrite so the read can share the file with the upgrader,
            // which may still be writing the log.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
