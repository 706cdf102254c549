/*
 * Runs ConnectivityTest.HttpGet against a local HttpListener that answers one request with a
 * chosen status code, then checks the result and the log text.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace DiagnosticTool.Tests
{
    public class ConnectivityTestTests
    {
        private static bool Get(HttpStatusCode answer, out string logText)
        {
            // Binding to port 0 lets the OS pick a free port; the socket is stopped so that
            // HttpListener can take that port for its prefix.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)port.LocalEndpoint).Port);
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Serves exactly one request. The request for "sws/" reaches it because the prefix
                // covers its subpaths.
                var served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = (int)answer;
                    context.Response.Close();
                });
                var result = ConnectivityTest.HttpGet(prefix + "sws/", out logText);
                // Waiting lets the handler finish and rethrows its exceptions before the listener
                // is disposed.
                served.Wait();
                return result;
            }
        }

        [Fact]
        public void HttpGetPassesOnOk()
        {
            string logText;

            Assert.True(Get(HttpStatusCode.OK, out logText));
            Assert.Contains("HTTP status code: 200", logText);
        }

        [Fact]
        public void HttpGetFailsOnNotFoundWithStatusAndMessage()
        {
            string logText;

            Assert.False(Get(HttpStatusCode.NotFound, out logText));
            Assert.Contains("HTTP status code: 404", logText);
            Assert.Contains("Error message: ", logText);
        }
    }
}
