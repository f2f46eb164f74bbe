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
            var upgradeAppender = LogManager.GetRepository().GetLogger("SpreadSheetSpaceUpgrade");

            if (logger.Appenders.Count == 0) {
                
                var fileDir = Path.Combine(Path.GetTempPath(), upgradeLogFilename);
                var upgradeAppender1 = new log4net.Appender.RollingFileAppender();
                upgradeAppender1.Name = "RollingFileAppender";
                upgradeAppender1.File = fileDir;
                upgradeAppender1.StaticLogFileName = true;
                upgradeAppender1.AppendToFile = true;
                upgradeAppender1.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
                upgradeAppender1.MaxSizeRollBackups = 3;
                upgradeAppender1.MaximumFileSize = "1MB";
                upgradeAppender1.PreserveLogFileNameExtension = true;
                
                var patternLayout = new log4net.Layout.PatternLayout
                {
                    ConversionPattern = "%date{dd MMM yyyy HH:mm:ss.fff} %5p %l %m%n"
                };
                upgradeAppender1.Layout = patternLayout;
                patternLayout.ActivateOptions();
                upgradeAppender1.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(upgradeAppender1);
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
