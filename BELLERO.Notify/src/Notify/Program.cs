/*
 * Starts the notification application at most once per user session. Main loads the shared
 * configuration, then asks isAlreadyRunning whether another copy of this executable runs in the
 * same session. If none does, it parses an optional boot flag from the first argument and runs
 * CustomApplicationContext until that context exits. Otherwise it only logs and prints "Already
 * running".
 */
using System;
using System.IO;
using System.Linq;
using BELLERO.Client.Common;
using BELLERO.Notify;
using log4net;
using System.Diagnostics;
using System.Windows.Forms;

namespace Notify
{
    static class Program
    {

        [STAThread]
        static void Main(string[] args)
        {
            BELLERO.Client.Common.Configurator.config = BELLERO.Client.Common.Configurator.Load();
            // Check running
            if (!isAlreadyRunning())
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                bool isBoot = false;

                try
                {
                    if (args != null && args.Count() > 0)
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any letter case; any
                        // other text throws FormatException, which is logged below and leaves
                        // isBoot false.
                        isBoot = Convert.ToBoolean(args[0]);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Exception in parse main parameters", ex);
                }

                try
                {
                    // Blocks until the application context ends, so Main returns only when the
                    // application shuts down.
                    Application.Run(new CustomApplicationContext(isBoot));
                }
                catch (Exception ex)
                {
                    log.Error("", ex);
                }
            }
            else
            {
                try
                {
                    log.Error("Already running");
                    Console.WriteLine("Already running");
                }
                catch
                {
                    Console.WriteLine("Already running");
                }
            }

        }

        /// <summary>
        /// The current process is among those found by name, so a count of exactly one means no
        /// other copy runs in this session. For example, two copies give a count of two and a
        /// result of true, unless the vshost lookup finds exactly one. If listing processes throws,
        /// the method also returns true, so no new instance starts.
        /// </summary>
        private static bool isAlreadyRunning()
        {

            try
            {
                var name = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                var currentSessionId = Process.GetCurrentProcess().SessionId;

                var processesNotify = Process.GetProcessesByName(name).
                                            Where(process => process.SessionId == currentSessionId).
                                            ToArray();
                var processesNotifyVS = Process.GetProcessesByName("SpreadSheetSpaceNotify.vshost").
                                            Where(process => process.SessionId == currentSessionId).
                                            ToArray();
                if (processesNotify.Length == 1 || processesNotifyVS.Length == 1)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    log.Error("Exception checking running processes:", ex);
                }
                catch
                {
                    Console.WriteLine("Exception checking running processes:", ex);
                }
            }

            return true;
        }

        private static ILog log = BELLERO.Notify.Logger.getLogger();
    }
}
