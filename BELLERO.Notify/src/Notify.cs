using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;

namespace BELLERO.Notify
{
    /// <summary>
    /// What the program's parts share: the notification poller, the signal that asks the tray to
    /// greet the user after a login, and the restart of the upgrader.
    /// </summary>
    public static class Notify
    {
        private static readonly ILog log = Logger.getLogger();

        private const string upgradeName = "SpreadSheetSpaceUpgrade";

        public static Sbc sbc;

        public static EventWaitHandle _doNotifyStartMessage = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Stops the upgrader of this session and starts the one installed beside this program, so
        /// it reads the new account. Without an upgrader beside this program nothing is stopped.
        /// </summary>
        public static void restartUpgrade()
        {
            try
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                string exe = Path.Combine(folder, upgradeName + ".exe");
                if (!File.Exists(exe))
                {
                    log.Info("restartUpgrade: no upgrader in " + folder);
                    return;
                }
                int session = Process.GetCurrentProcess().SessionId;
                foreach (Process process in Process.GetProcessesByName(upgradeName).Where(p => p.SessionId == session))
                {
                    process.Kill();
                    process.WaitForExit(20000);
                }
                // Under Mono a runtime copy named after the program runs it under its own name;
                // without one it runs under mono (not under this program's runtime, whose name is ours).
                string launcher = Path.Combine(folder, upgradeName);
                var startInfo = File.Exists(launcher) ? new ProcessStartInfo(launcher, "\"" + exe + "\"")
                    : Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\"") : new ProcessStartInfo(exe);
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                log.Info("restartUpgrade: started " + exe);
            }
            catch (Exception e)
            {
                log.Error("Exception in restartUpgrade", e);
            }
        }
    }
}
