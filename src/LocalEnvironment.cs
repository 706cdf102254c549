/*
 * Captures machine, user and operating system facts once, at construction, and writes them with
 * the current time to the Logger as two report sections.
 */
using System;

namespace DiagnosticTool
{
    public class LocalEnvironment
    {
        private readonly Logger _logger;

        public string OsName { get; private set;}
        public string OsVersion { get; private set; }
        public string OsArchitecture { get; private set; }
        public string MachineName { get; private set; }
        public string UserName { get; private set; }

        public LocalEnvironment(Logger logger)
        {
            _logger = logger;
            Initialize();
        }

        void Initialize()
        {
            MachineName = Environment.MachineName;
            UserName = String.Format(@"{0}\{1}", Environment.UserDomainName, Environment.UserName);
            OsName = Environment.OSVersion.Platform.ToString();
            OsVersion = Environment.OSVersion.VersionString;
            // This reports the bitness of the operating system, not of the running process.
            OsArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        }

        /// <summary>
        /// Returns the same timestamp it logged, so the value the caller gets matches the report's
        /// Date/Time line exactly.
        /// </summary>
        public DateTime Check()
        {
            var now = DateTime.Now;
            _logger.AddSection("Report Properties");
            _logger.AddInfo("Date/Time: " + now.ToString("yyyy-MM-dd HH:mm:ss"));
            _logger.AddSection("Local Environment");
            _logger.AddInfo("Machine Name: " + MachineName);
            _logger.AddInfo("User Name: " + UserName);
            _logger.AddInfo("OS Name: " + OsName);
            _logger.AddInfo("OS Architecture: " + OsArchitecture);
            _logger.AddInfo("OS Version: " + OsVersion);
            return now;
        }
    }
}
