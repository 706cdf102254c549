/*
 * Writes the machine's network state into the shared log. The constructor opens the "Network
 * Information" section, so an instance must exist before its checks run, and each new instance
 * adds another header. CheckIpConfiguration lists the addresses of active adapters.
 * CheckProxySettings logs the current user's proxy registry values and the proxy the runtime would
 * use for the upgrade endpoint.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace DiagnosticTool
{
    /// <summary>
    /// Reports the network interfaces that are up and the current user's proxy settings.
    /// </summary>
    public class NetworkInfo
    {
        private readonly Logger _logger;

        public NetworkInfo(Logger logger)
        {
            _logger = logger;
            _logger.AddSection("Network Information");
        }

        public void CheckIpConfiguration()
        {
            // Adapters that are down or not yet connected are skipped; each active one is followed
            // by its addresses, indented four spaces.
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                var properties = adapter.GetIPProperties();
                _logger.AddInfo("Adapter: " + adapter.Description);
                foreach (var address in properties.UnicastAddresses)
                {
                    _logger.AddInfo("    IP Address: " + address.Address);
                }
                foreach (var gateway in properties.GatewayAddresses)
                {
                    _logger.AddInfo("    Gateway: " + gateway.Address);
                }
                foreach (var dns in properties.DnsAddresses)
                {
                    _logger.AddInfo("    DNS Server: " + dns);
                }
            }
        }

        public void CheckProxySettings()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                foreach (var name in new[] { "ProxyEnable", "ProxyServer", "ProxyOverride", "AutoConfigURL" })
                {
                    // When the key is missing, concatenation turns the null into empty text, so
                    // the line reads "ProxyEnable: ".
                    _logger.AddInfo(name + ": " + (key == null ? null : key.GetValue(name)));
                }
            }
            // The default proxy is shown for the upgrade endpoint that the connectivity tests probe.
            var uri = new Uri(ConnectivityTest.UpgradeUrl);
            var proxy = WebRequest.DefaultWebProxy;
            // A missing default proxy and a bypassed URI both print "none"; otherwise GetProxy
            // gives the address the request would go through.
            _logger.AddInfo("Default proxy: " + (proxy == null || proxy.IsBypassed(uri) ? "none" : proxy.GetProxy(uri).ToString()));
        }
    }
}
