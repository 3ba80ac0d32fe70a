using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace LPRService
{
    /// <summary>
    /// Logging of the service: a daily file under ProductInfo.VendorDataPath\logs (which the Log page reads) and the console.
    /// </summary>
    public static class Logging
    {
        public static void PrepareLoggingConfiguration(LogLevel level)
        {
            var logs = Path.Combine(ProductInfo.VendorDataPath, "logs");
            Directory.CreateDirectory(logs);

            var config = new LoggingConfiguration();
            // ${shortdate} in the file name gives one log file per day.
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(logs, "${shortdate}.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger:shortName=true} ${message} ${exception:format=tostring}",
            };
            // The file takes the configured level and above; the console always takes Info and
            // above, whatever the setting.
            config.AddRule(level, LogLevel.Fatal, file);
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console"));
            // Assigning the configuration applies it at once and replaces any earlier one.
            LogManager.Configuration = config;
        }
    }
}
