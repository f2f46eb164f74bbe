/*
 * Checks that the tray program's exit lets its process end. It compiles a small runner against the
 * installed SpreadSheetSpaceNotify.exe and common library. The runner loads settings, builds
 * CustomApplicationContext(true), and after 2 seconds calls ExitThread on it. The test passes only
 * if the runner process ends within 30 seconds and the notify log records "Notify: exit done".
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BELLERO.Tests
{
    /// <summary>
    /// The tray program's Exit, in a process of its own (Mono runs one message loop per process
    /// reliably): it stops every worker, so the process ends.
    /// </summary>
    public class NotifyExitTests
    {
        [Fact]
        public void ExitStopsTheProgram()
        {
            string folder = TestEnvironment.NewFolder("notify-exit");
            // The program and its libraries are copied here so the runner's references resolve
            // beside it.
            TestEnvironment.Install("SpreadSheetSpaceNotify", folder);
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll", Path.Combine(folder, "SpreadSheetSpaceNotify.exe"), Path.Combine(folder, "BELLERO.Client.Common.dll") });
            options.GenerateExecutable = true;
            options.OutputAssembly = Path.Combine(folder, "ExitRunner.exe");
            CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "using System.Windows.Forms; using BELLERO.Client.Common; class Runner { [System.STAThread] static void Main() {"
                + " Configurator.config = Configurator.Load(); var context = new BELLERO.Notify.CustomApplicationContext(true);"
                + " var timer = new Timer { Interval = 2000 }; timer.Tick += (s, e) => { timer.Stop(); context.ExitThread(); }; timer.Start();"
                + " Application.Run(context); } }");
            Assert.False(built.Errors.HasErrors);

            using (Process runner = TestEnvironment.Start("mono", folder, options.OutputAssembly))
            {
                bool ended = runner.WaitForExit(30000);
                // A process still running after the timeout is killed before the assertion fails,
                // so it doesn't outlive the test.
                if (!ended)
                    runner.Kill();
                Assert.True(ended, "threads still running after Exit");
                Assert.Contains("Notify: exit done", File.ReadAllText(Path.Combine(folder, BELLERO.Client.Common.Common.notifyLogFilename)));
            }
        }
    }
}
