using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace BELLERO.Tests
{
    /// <summary>
    /// Gives the test run its own home folder (settings file, view files, logs), set before any
    /// part reads its paths, and starts the suite's programs the way the README does.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Home;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Home = Path.Combine(Path.GetTempPath(), "bellero-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        public static string NewFolder(string name)
        {
            string folder = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts a program of the suite installed into folder under its own process name.
        /// </summary>
        public static Process StartNamed(string assemblyName, string folder, params string[] args)
        {
            string launcher = Install(assemblyName, folder);
            return Start(launcher, folder, new[] { Path.Combine(folder, assemblyName + ".exe") }.Concat(args).ToArray());
        }

        /// <summary>
        /// Copies a program of the suite with its libraries into folder, beside a copy of the mono
        /// runtime named after it; returns that copy.
        /// </summary>
        public static string Install(string assemblyName, string folder)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(bin).Where(f => f.EndsWith(".dll") || f.EndsWith(assemblyName + ".exe")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            string launcher = Path.Combine(folder, assemblyName);
            File.Copy("/usr/bin/mono-sgen", launcher, true);
            Process.Start("chmod", "+x " + launcher).WaitForExit();
            return launcher;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static Process Start(string file, string folder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["TMPDIR"] = folder;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs a command-line program of the suite under mono and returns its exit code and output.
        /// </summary>
        public static (int code, string output, string error) Run(string assemblyFile, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyFile);
            using (Process p = Start("mono", Home, new[] { exe }.Concat(args).ToArray()))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                return (p.ExitCode, output, error);
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                    return true;
                System.Threading.Thread.Sleep(200);
            }
            return condition();
        }
    }
}
