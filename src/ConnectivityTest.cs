/*
 * Runs HTTP GET reachability checks against fixed service URLs and one local endpoint, and writes
 * the pass/fail result with diagnostic detail to a shared Logger. The constructor opens a log
 * section, reads the local port from the process file and rebuilds the versioned lookup URL, so
 * both depend on Settings having been loaded first. Each public Check method goes through TestUri,
 * which calls HttpGet and then logs the outcome line followed by the collected status, error,
 * proxy and header text. HttpGet is public and static, so it can also be used without an instance.
 */
using System;
using System.Net;
using System.Text;

namespace DiagnosticTool
{
    public class ConnectivityTest
    {
        #region Fields

        internal const string UpgradeUrl = "http://upgrade.service.example/";
        private const string AdminUrl = "http://admin.service.example/?action=getagentconfig";
        /// <summary>
        /// This starting value is replaced in the constructor by CheckIteUrl, which changes only
        /// the version path segment.
        /// </summary>
        private string _iteUrl = "http://ite.service.example/v3.1.0/ws2/IATA.svc/GetIATA?code=YYZ&token=&account=&username=";

        private readonly int _connectionPort;
        private readonly Logger _logger;

        #endregion
        #region c-tor

        public ConnectivityTest(Logger logger)
        {
            _logger = logger;
            _logger.AddSection("Network Connectivity Tests");

            // The port is read once, at construction, so later changes to the process file are not
            // seen by CheckJavaBridgeConnection.
            _connectionPort = GetConnectionPort();
            CheckIteUrl();
        }

        #endregion

        #region Private

        private void CheckIteUrl()
        {
            _iteUrl = String.Format("http://ite.service.example/{0}/ws2/IATA.svc/GetIATA?code=YYZ&token=&account=&username=", ReadIteVersion());
        }

        /// <summary>
        /// Uses the version from the upgrade file when that file exists and loads; otherwise uses
        /// Settings.Version, which has its own default. The result starts with "v" in every case.
        /// </summary>
        private static string ReadIteVersion()
        {
            if (Settings.UpgradeFileLocation != null && System.IO.File.Exists(Settings.UpgradeFileLocation))
            {
                var upgrade = new Upgrade(null);
                if (upgrade.Load(Settings.UpgradeFileLocation))
                {
                    return FormatVersionString(upgrade.Version);
                }
            }
            return "v" + Settings.Version;
        }

        private static string FormatVersionString(string versionString)
        {
            // Any version text containing "latest" maps to the installed version instead of being
            // sliced.
            if (versionString.Contains("latest"))
            {
                return "v" + Settings.Version;
            }
            try
            {
                // Takes five characters starting at index 4, so "abcd3.5.1-x" gives "v3.5.1"; text
                // shorter than nine characters throws and falls through to the catch.
                return "v" + versionString.Substring(4, 5);
            }
            catch (Exception)
            {
                return "v3.4.0";
            }
        }

        private void Failed(string url)
        {
            _logger.AddError(String.Format("Connectivity test failed {0}\r\n", url));
        }

        private void Passed(string url)
        {
            _logger.AddInfo(String.Format("Connectivity test passed {0}\r\n", url));
        }

        #endregion
        #region Public

        public void CheckUpgrade()
        {
            TestUri(UpgradeUrl);
        }

        public void CheckAdmin()
        {
            TestUri(AdminUrl);
            _logger.AddInfo("\r\n");
        }

        public void CheckIte()
        {
            TestUri(_iteUrl);
            _logger.AddInfo("\r\n");
        }

        private static int GetConnectionPort()
        {
            var process = new ProcessFile();
            process.Load(Settings.ProcessFileLocation);

            // ProcessFile.Load swallows its errors, so a missing or unreadable file leaves Port at
            // 0 and port 80 is used.
            if (process.Port == 0)
                return 80;
            return process.Port;
        }

        public void CheckJavaBridgeConnection()
        {
            _logger.AddSection("Java Bridge Connectivity Tests");
            ConnectToJavaBridge(_connectionPort);
        }

        private void ConnectToJavaBridge(int port)
        {
            // Tests the local machine only, on the port resolved in the constructor.
            var uri = string.Format("http://localhost:{0}/sws/", port);
            TestUri(uri);
            _logger.AddInfo("\r\n");
        }

        #endregion

        #region Test request

        /// <summary>
        /// The pass/fail line is logged before the detail text, so each block in the log reads
        /// outcome first.
        /// </summary>
        private void TestUri(string uri)            
        {
            string logText;
            if (HttpGet(uri, out logText))
            {
                Passed(uri);
            }
            else
            {
                Failed(uri);
            }
            _logger.AddInfo(logText);
        }

        /// <summary>
        /// Returns true only when GetResponse succeeds, and any WebException gives false. A
        /// malformed uri makes the Uri constructor throw before any request, and that exception
        /// reaches the caller.
        /// </summary>
        public static bool HttpGet(string uri, out string logText)
        {
            var result = false;
            var requestUri = new Uri(uri);
            var sb = new StringBuilder();

            var request = WebRequest.Create(requestUri);
            // Setting the system default proxy explicitly makes the proxy lines below reflect the
            // machine's proxy configuration.
            request.Proxy = WebRequest.DefaultWebProxy;

            HttpStatusCode? statusCode = null;
            WebHeaderCollection headers = null;
            string exceptionMessage = null;

            WebResponse response = null;
            try
            {
                response = request.GetResponse();
                result = true;
                statusCode = ((HttpWebResponse)response).StatusCode;
                headers = response.Headers;
            }
            catch (WebException ex)
            {
                result = false;
                exceptionMessage = ex.Message;
                // Error responses such as 404 still carry a response; keeping it lets their status
                // and headers be reported and lets the finally block close it.
                response = ex.Response;

                if (ex.Response != null)
                {
                    statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    headers = ex.Response.Headers;
                }
            }
            finally
            {
                // Closes both success and error responses so the connection is released.
                if (response != null)
                    response.Close();
            }

            if (statusCode.HasValue)
            {
                sb.Append("HTTP status code: ");
                sb.Append((int)statusCode);
                sb.AppendLine();
            }

            if (exceptionMessage != null)
            {
                sb.Append("Error message: ");
                sb.AppendLine(exceptionMessage);
            }

            sb.Append("Is proxy used: ");
            // IsBypassed is true for a direct connection, so the "Is proxy used" value printed is
            // its negation.
            var bypassed = request.Proxy.IsBypassed(requestUri);
            sb.Append(!bypassed);
            sb.AppendLine();
            if (!bypassed)
            {
                sb.Append("Proxy URI: ");
                sb.Append(request.Proxy.GetProxy(requestUri));
                sb.AppendLine();
            }

            if (headers != null)
            {
                sb.Append(PrintHeaders(headers));
            }

            logText = sb.ToString();
            return result;
        }

        /// <summary>
        /// Prints a blank line and a heading, then one indented "name: value" line per response
        /// header.
        /// </summary>
        private static StringBuilder PrintHeaders(WebHeaderCollection webHeaders)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("HTTP Response Headers:");
            foreach (string header in webHeaders)
            {
                stringBuilder.AppendLine("    " + header + ": " + webHeaders[header]);
            }

            return stringBuilder;
        }
        #endregion
    }
}
