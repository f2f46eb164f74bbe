/*
 * Wraps one log4net logger behind static methods, so other code can log without holding an ILog.
 * Init must run first. It adds a size-rolling file appender in the temp folder when the named
 * logger has no appenders of its own. It then caches the logger and marks the setup as done. Until
 * Init succeeds, every Info, Error, Debug and Warn call returns at once because iLog is still
 * null. Any exception inside Init leaves logging off instead of reaching the caller.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace ClientPowerPoint
{
    public static class Logger
    {

        private static ILog iLog;
        /// <summary>
        /// Set only at the end of a successful Init, so an Init that throws part-way can be retried
        /// by a later call.
        /// </summary>
        private static bool isConfigured = false;
        public static readonly string logFilename = "spreadsheetspace_client_ppt.log";

        public static void Init()
        {
            try
            {
                if (isConfigured)
                { return; }

                // Special case for PowerPoint Client because we want to avoid the upgrade log
                var loggerName = "SpreadSheetSpaceClient";
                var logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetRepository().GetLogger(loggerName);

                // Appenders counts only those attached directly to this logger, not ones it
                // inherits from the root.
                if (logger.Appenders.Count == 0)
                {
                    var pathRL = System.IO.Path.Combine(System.IO.Path.GetTempPath(), logFilename);
                    // Rolls by size: once the file reaches 1MB it is renamed and up to three older
                    // copies are kept, so the log stays near 4MB at most. Rolled names keep the
                    // .log extension at the end.
                    var appenderRL = new RollingFileAppender
                    {
                        Name = "RollingFileAppender",
                        File = pathRL,
                        StaticLogFileName = true,
                        AppendToFile = true,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaxSizeRollBackups = 3,
                        MaximumFileSize = "1MB",
                        PreserveLogFileNameExtension = true,
                    };
                    //Writing layout pattern into file
                    //%m(message)%n(newline)%d(datetime)%4t(thread)

                    var layoutPatternRL = new PatternLayout
                    {
                        ConversionPattern = "%date{dd MMM yyyy HH:mm:ss.fff} [%thread] %5p %m - %l %n"
                    };
                    appenderRL.Layout = layoutPatternRL;
                    // The layout and the appender each need ActivateOptions after their properties
                    // are set, or log4net does not apply those settings.
                    layoutPatternRL.ActivateOptions();
                    //Activate layout pattern
                    appenderRL.ActivateOptions();
                    // BasicConfigurator attaches the appender to the repository root, so the named
                    // logger writes to it through inheritance.
                    BasicConfigurator.Configure(appenderRL);

                }
                   
                    iLog = LogManager.GetLogger(loggerName);
                
                isConfigured = true;
                iLog.Info("Logging Configured at " + System.DateTime.Now.ToString("g"));
            }
            catch (Exception) { /* any error then just ignore logging */ }
        }


        public static void Info(Object message)
        {
            // Messages logged before Init succeeds are dropped, not queued.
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
