/*
 * Wraps log4net in static methods that write to a size-rolled file in the temp folder. Init must
 * run first: it builds the appender once, stores the logger in iLog and sets isConfigured, and
 * until it succeeds every wrapper call returns without logging. Any exception inside Init is
 * swallowed, so a failed setup leaves logging off silently.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.IO;

namespace BELLERO.ClientVSTO
{
    public static class Logger
    {

        public static readonly string logFilename = "allera_client_vsto.log";

        static Boolean isConfigured = false;

        private static ILog iLog;

        public static void Init()
        {
            try
            {
                if (isConfigured)
                {
                    return;
                }

                string repoName = "AlleRaClient";

                log4net.Repository.Hierarchy.Logger anyLogger = (log4net.Repository.Hierarchy.Logger)LogManager.GetRepository().GetLogger(repoName);
                // The file appender is built only when the logger named repoName reports no
                // appenders of its own; otherwise Init just fetches that logger.
                if (anyLogger.Appenders.Count == 0)
                {
                    string logPath = Path.Combine(Path.GetTempPath(), logFilename);
                    RollingFileAppender myFileAppender = new RollingFileAppender();
                    myFileAppender.Name = "RollingFileAppender";
                    myFileAppender.File = logPath;
                    myFileAppender.StaticLogFileName = true;
                    myFileAppender.AppendToFile = true;
                    // Rolls once the file reaches 1MB and keeps 3 backups, so the current file
                    // plus backups stay around 4MB in total.
                    myFileAppender.RollingStyle = RollingFileAppender.RollingMode.Size;
                    myFileAppender.MaxSizeRollBackups = 3;
                    myFileAppender.MaximumFileSize = "1MB";
                    // Keeps the .log extension on rolled files, so backups get names like
                    // allera_client_vsto.1.log.
                    myFileAppender.PreserveLogFileNameExtension = true;

                    PatternLayout myLayout = new PatternLayout();
                    // Each line carries the date with milliseconds, thread, level padded to five
                    // characters, message and caller location.
                    myLayout.ConversionPattern = "%date{dd MMM yyyy HH:mm:ss.fff} [%thread] %5p %m - %l %n";
                    myFileAppender.Layout = myLayout;
                    // ActivateOptions applies the settings made above; the layout is activated
                    // before the appender that uses it.
                    myLayout.ActivateOptions();
                    myFileAppender.ActivateOptions();

                    // Attaches the appender to the root logger, so loggers from
                    // LogManager.GetLogger inherit it.
                    BasicConfigurator.Configure(myFileAppender);
                }

                iLog = LogManager.GetLogger(repoName);

                // Set only after setup succeeds, so an Init that failed before this point can be
                // retried by calling it again.
                isConfigured = true;
                iLog.Info("Logging Configured at " + DateTime.Now.ToString("g"));
            }
            catch (Exception)
            {
            }
        }

        public static void Info(Object message)
        {
            if (iLog == null) return;
            iLog.Info(message);
        }

        public static void Info(Object message, Exception e)
        {
            if (iLog == null) return;
            iLog.Info(message, e);
        }

        public static void Error(Object message)
        {
            if (iLog == null) return;
            iLog.Error(message);
        }

        public static void Error(Object message, Exception e)
        {
            if (iLog == null) return;
            iLog.Error(message, e);
        }

        public static void Debug(Object message)
        {
            if (iLog == null) return;
            iLog.Debug(message);
        }

        public static void Debug(Object message, Exception e)
        {
            if (iLog == null) return;
            iLog.Debug(message, e);
        }

        public static void Warn(Object message)
        {
            if (iLog == null) return;
            iLog.Warn(message);
        }

        public static void Warn(Object message, Exception e)
        {
            if (iLog == null) return;
            iLog.Warn(message, e);
        }
    }
}
