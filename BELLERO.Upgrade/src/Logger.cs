/*
 * Provides one shared log4net logger for the upgrader. getLogger runs Init on the first request;
 * Init adds a size-rolling file appender in the temp folder when the named logger has none, caches
 * the logger and marks the class configured, so later calls return the cached logger without
 * setting anything up again.
 */
using System;
using log4net;
using System.IO;

namespace BELLERO.Upgrade
{
    public static class Logger
    {
        private static bool isConfigured = false;
        private static ILog iLog;

        public static readonly String upgradeLogFilename = "spreadsheetspace_upgrade.log";

        private static void Init()
        {
            if (isConfigured) return;
                
            var logger = (log4net.Repository.Hierarchy.Logger) LogManager.GetRepository().GetLogger("SpreadSheetSpaceUpgrade");

            // The appender is set up only when the named logger has no appender of its own.
            if (logger.Appenders.Count == 0) {
                
                var logPath = Path.Combine(Path.GetTempPath(), upgradeLogFilename);
                var appender = new log4net.Appender.RollingFileAppender();
                appender.Name = "RollingFileAppender";
                appender.File = logPath;
                appender.StaticLogFileName = true;
                appender.AppendToFile = true;
                // With size rolling, 3 backups and a 1MB limit, the live file plus up to three
                // rolled files are kept, about 4MB in all; PreserveLogFileNameExtension puts the
                // backup number before the ".log" extension.
                appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
                appender.MaxSizeRollBackups = 3;
                appender.MaximumFileSize = "1MB";
                appender.PreserveLogFileNameExtension = true;
                
                var patternLayout = new log4net.Layout.PatternLayout
                {
                    ConversionPattern = "%date{dd MMM yyyy HH:mm:ss.fff} %5p %l %m%n"
                };
                appender.Layout = patternLayout;
                // log4net applies the layout's and the appender's settings only when
                // ActivateOptions runs, so both calls come after every property is set.
                patternLayout.ActivateOptions();
                appender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(appender);
            }
            iLog = LogManager.GetLogger("SpreadSheetSpaceUpgrade");
            
            isConfigured = true;
                
            iLog.Info("Logging Configured at " + DateTime.Now.ToString("g"));
        }

        public static ILog getLogger()
        {
            if (!isConfigured)
                Init();

            return iLog;
        }
    }
}
