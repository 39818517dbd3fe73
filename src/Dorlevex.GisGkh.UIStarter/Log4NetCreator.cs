/*
 * Configures log4net's default repository in code and returns the logger named "default". The root
 * logger gets a size-based rolling file appender and the Info level, and the returned logger
 * writes through it. Each call adds one more appender to the root.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorlevex.ClientShared
{
    static class Log4NetCreator
    {
        public static ILog Create(string clientName, string fileName)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            var lPatternLayout = new PatternLayout
            {
                Header = "\r\n[Header]\r\n",
                Footer = "[Footer]\r\n",
                ConversionPattern = "%date [%thread] %-5level - %message%newline"
            };
            lPatternLayout.ActivateOptions();

            // With LOCALAPPDATA set, clientName "X" and "client.log" give
            // LOCALAPPDATA\Dorlevex\X\client.log. Without it, the bare file name is used relative
            // to the current directory.
            var fullFileName = fileName;
            var appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            if (!string.IsNullOrWhiteSpace(appData))
            {
                fullFileName = Path.Combine(appData, "Dorlevex", clientName, fullFileName);
            }

            // Rolls over at 1 MB and keeps up to five older files beside the fixed current file
            // name.
            var lRollingFileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = fullFileName,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "1MB",
                StaticLogFileName = true,
                Layout = lPatternLayout
            };
            lRollingFileAppender.ActivateOptions();

            hierarchy.Root.AddAppender(lRollingFileAppender);
            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
            return LogManager.GetLogger("default");
        }
    }
}
