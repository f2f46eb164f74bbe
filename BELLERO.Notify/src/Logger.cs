/*
 * Sets up log4net once, on the first call, and then hands every caller the same named logger.
 * Concurrent first calls are serialized by a lock. The log goes to a size-rolling file in the temp
 * folder.
 */
using System;
using System.IO;
using log4net;
using BELLERO.Client.Common;

namespace BELLERO.Notify
{
    /// <summary>
    /// log4net set up in code: a rolling file named Common.notifyLogFilename in the temp folder.
    /// </summary>
    public static class Logger
    {
        private static readonly object initLock = new object();
        private static ILog iLog;

        public static ILog getLogger()
        {
            // The lock means two threads making the first call cannot both configure log4net;
            // later calls get the cached logger.
            lock (initLock)
            {
                if (iLog != null)
                    return iLog;

                var appender = new log4net.Appender.RollingFileAppender();
                appender.Name = "RollingFileAppender";
                appender.File = Path.Combine(Path.GetTempPath(), Common.notifyLogFilename);
                appender.StaticLogFileName = true;
                appender.AppendToFile = true;
                appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
                // Rolls at 1MB and keeps three backups, so at most four files, about 4MB in all.
                appender.MaxSizeRollBackups = 3;
                appender.MaximumFileSize = "1MB";
                appender.PreserveLogFileNameExtension = true;
                // MinimalLock holds the file only while writing.
                appender.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
                var layout = new log4net.Layout.PatternLayout { ConversionPattern = "%date{dd MMM yyyy HH:mm:ss.fff} [%t] %5p %c{1} %m%n" };
                // ActivateOptions must follow the property assignments, or the pattern and file
                // settings are not applied.
                layout.ActivateOptions();
                appender.Layout = layout;
                appender.ActivateOptions();
                // Attaches the appender to the root logger, so the named logger below writes
                // through it.
                log4net.Config.BasicConfigurator.Configure(appender);

                iLog = LogManager.GetLogger("SpreadSheetSpaceNotify");
                iLog.Info("Logging Configured at " + DateTime.Now.ToString("g"));
                return iLog;
            }
        }
    }
}
