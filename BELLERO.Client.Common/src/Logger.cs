using System;
using log4net;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// Writes the errors of Common's own forms through log4net, into the log the program using
    /// Common has set up: each add-in configures the root logger with its own file.
    /// </summary>
    internal static class Logger
    {
        private static readonly ILog iLog = LogManager.GetLogger("BELLERO.Client.Common");

        public static void Error(Object message, Exception e)
        {
            iLog.Error(message, e);
        }
    }
}
