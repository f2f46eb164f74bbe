/*
 * Runs the background upgrader. Main starts a keep-alive thread and then loops forever, asking the
 * server for an upgrade. When the reply carries a package, it is decoded from Base64 into a
 * temporary ZIP, checked so that every path stays inside the installation root, unpacked there,
 * and the required version's installer is run silently. The keep-alive thread restarts the
 * notifier for this session whenever it is not running. Both loops share locker, and each waits
 * errorTimeout after a failure.
 */
using System;
using System.Linq;
using Ionic.Zip;
using System.Security.Authentication;
using Newtonsoft.Json;
using System.Net.Http;
using log4net;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace BELLERO.Upgrade
{
    class Program
    {
        /// <summary>
        /// Milliseconds between upgrade checks after a successful round: 3600000 ms is one hour.
        /// </summary>
        public static int upgradeTimeout = 3600000;
        /// <summary>
        /// Extra wait in milliseconds after a failed round in either loop, one minute.
        /// </summary>
        public static int errorTimeout = 60000;
        public static int keepAliveTimeout = 60000;
        /// <summary>
        /// Held by the install step and by each keep-alive pass, so launching the notifier and
        /// running an installer never overlap.
        /// </summary>
        public static Object locker = new Object();
        public static Thread keepAliveNotify;

        public static log4net.ILog log = null;

        static void Main(string[] args)
        {
            log = Logger.getLogger();

            keepAliveNotify = new Thread(new ThreadStart(keepAlive));
            keepAliveNotify.Start();

            while (true)
            {
                var isError = false;
                String fileName = null;
                try
                {
                    // The installation root is the parent of the folder that holds this
                    // executable, for example an executable in C:\App\Upgrade gives C:\App.
                    var directory = Directory.GetParent(Path.GetDirectoryName(
                                                    System.Reflection.Assembly.GetExecutingAssembly().Location))
                                                    .ToString();

                    var version = new Version(File.ReadAllText(Path.Combine(directory, "SpreadSheetSpace.version")));

                    #pragma warning disable CS0162
                    if (Configurator.clientType == Configurator.ClientInstance.RELEASE)
                        version.actualVersion = version.actualVersion + "_RC";
                    #pragma warning restore CS0162

                    var response = Net.doPostUTF8(version);
                    // A package is handled only when status is 1 and both requiredVersion and
                    // upgradeFile are present. Status 1 without them is logged as an error, and
                    // any other status as the same version.
                    if (response.status == 1 && response.requiredVersion != null && response.upgradeFile != null)
                    {
                        log.Info("Versions differ. Download the required version");

                        byte[] fileData = Convert.FromBase64String(response.upgradeFile);

                        // The name is declared outside the try so the finally block can delete the
                        // temporary file whatever happens.
                        fileName = Path.GetTempFileName();
                        File.WriteAllBytes(fileName, fileData);

                        using (var zipFile = ZipFile.Read(fileName))
                        {
                            FileStream writer = null;
                            foreach (ZipEntry entry in zipFile)
                            {
                                var name = Path.Combine(directory, entry.FileName);
                                // Normalising resolves any ".." in the entry name before the
                                // containment check, so an entry such as "../x" is caught.
                                name = Path.GetFullPath(name);
                                if (!IsInsideDirectory(directory, name))
                                {
                                    throw new Exception("Upgrade package entry outside the installation directory: " + entry.FileName);
                                }
                                if (entry.IsDirectory)
                                {
                                    // An existing directory is removed with all of its contents
                                    // before it is recreated, so anything already in that folder
                                    // is discarded.
                                    if (Directory.Exists(name))
                                    {
                                        Directory.Delete(name, true);
                                    }
                                    Directory.CreateDirectory(name);
                                }
                                else
                                {
                                    // CreateNew throws if the file already exists, which abandons
                                    // the rest of this round and goes to the error wait.
                                    writer = new FileStream(name, FileMode.CreateNew);
                                    entry.Extract(writer);
                                    writer.Close();
                                }
                            }

                        }

                        log.Info("Deleting temporary file");

                        lock (locker)
                        {
                            log.Info("Starting update.exe");
                            // The installer is taken from the subfolder of the root named after
                            // requiredVersion.
                            var newDirectory = Path.Combine(directory, response.requiredVersion);
                            // An empty requiredVersion yields the root itself, which the check
                            // also rejects, because the root alone does not start with the root
                            // plus a separator.
                            if (!IsInsideDirectory(directory, newDirectory))
                            {
                                throw new Exception("Required version outside the installation directory: " + response.requiredVersion);
                            }
                            Process install = new Process();
                            install.StartInfo.FileName = Path.Combine(newDirectory, "update.exe");
                            install.StartInfo.Arguments = "/S";
                            install.StartInfo.UseShellExecute = false;
                            install.StartInfo.RedirectStandardOutput = true;
                            install.Start();
                            // Waiting inside the lock keeps the keep-alive thread blocked until
                            // the installer exits.
                            install.WaitForExit();
                        }

                        log.Info("Done");

                    }
                    else if (response.status == 1)
                    {
                        log.Error("upgradeFile == null");
                    }
                    else
                    {
                        log.Info("Same version");
                    }

                    // The sleep is inside the try, so a failed round skips the hour wait and takes
                    // only the error wait.
                    Thread.Sleep(upgradeTimeout);
                }
                catch (Exception e)
                {
                    isError = true;
                    log.Error(e.Message);
                }
                finally
                {
                    if (fileName != null && File.Exists(fileName))
                    {
                        try
                        {
                            File.Delete(fileName);
                        }
                        catch (Exception e)
                        {
                            log.Error("Error deleting file: " + fileName, e);
                        }
                    }
                }

                //Ripristino dell'upgrade
                try
                {
                    if (isError)
                    {
                        Thread.Sleep(errorTimeout);
                    }
                }
                catch { }
            }
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // A separator is appended so a sibling with the same prefix is not matched: with base
            // C:\App, the path C:\App2\f fails while C:\App\f passes. Case is ignored.
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static void keepAlive()
        {
            var counter = 0;
            while (true)
            {
                var isError = false;
                try
                {
                    lock (locker)
                    {
                        counter++;
                        // Logs once per 60 passes, which is about hourly at the one-minute
                        // interval.
                        if (counter == 60)
                        {
                            counter = 0;
                            log.Info("Run KeepAlive");
                        }

                        String appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                        var currentSessionId = Process.GetCurrentProcess().SessionId;
                        // Only notifier processes in this process's session count, so one running
                        // for another logged-in user does not prevent a start here.
                        var localProcesses = Process.GetProcessesByName("SpreadSheetSpaceNotify")
                            .Where(process => process.SessionId == currentSessionId);

                        if (localProcesses.ToArray().Length == 0)
                        {
                            var verFile = Path.Combine(appdata, "ZALVOZO", "SpreadSheetSpace", "SpreadSheetSpace.version");

                            if (File.Exists(verFile))
                            {
                                log.Info("KeepAlive execute SpreadSheetSpaceNotify.exe");

                                var version = File.ReadAllText(verFile);
                                var notifyExe = Path.Combine(appdata, "ZALVOZO", "SpreadSheetSpace", version, "SpreadSheetSpaceNotify.exe");
                                // Under Mono a program runs under its own name through the runtime copy named after it, installed beside it
                                var launcher = Path.ChangeExtension(notifyExe, null);
                                // For example, C:\x\Tool.exe gives the launcher C:\x\Tool, which
                                // is started with the quoted exe path as its argument.
                                if (File.Exists(launcher))
                                    Process.Start(launcher, "\"" + notifyExe + "\"");
                                else
                                    Process.Start(notifyExe);

                            }
                        }
                    }
                    // The interval wait is outside the lock, so the upgrade loop can take the lock
                    // meanwhile.
                    Thread.Sleep(keepAliveTimeout);
                }
                catch (Exception e)
                {
                    isError = true;
                    log.Error("Error in keepAlive: " + e.Message);
                }

                //Ripristino del keepAlive
                try
                {
                    if (isError)
                    {
                        Thread.Sleep(errorTimeout);
                    }
                }
                catch { }
            }
        }
    }
}
