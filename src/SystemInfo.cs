/*
 * Gathers machine and installation facts into the shared log. The constructor opens a "System
 * Information" section, and CheckInstalled opens a new section for each edition. Lines from the
 * other checks land in whichever section was opened last, so CheckVersions belongs right after the
 * matching CheckInstalled. The Java and Uninstall lookups go through SoftwareKey, so they read the
 * 32-bit registry view on a 64-bit OS. The edition and filter-agent checks share
 * FindUninstallEntries, which scans the Uninstall key by display name. Missing software is
 * reported with AddError, and what is found with AddInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace DiagnosticTool
{
    /// <summary>
    /// Reports the machine's disks, memory, screen and runtimes, and the edition's own software
    /// found in the Uninstall registry key.
    /// </summary>
    public class SystemInfo
    {
        private const string GatewayPrefix = "Instant Travel Expert Gateway Service for ";
        private const string FilterAgentName = "Filter Agent";

        private readonly Logger _logger;

        public SystemInfo(Logger logger)
        {
            _logger = logger;
            _logger.AddSection("System Information");
        }

        /// <summary>
        /// On a 64-bit OS the 32-bit installers register under Wow6432Node, as Settings reads them.
        /// </summary>
        private static string SoftwareKey(string path)
        {
            // Example on a 64-bit OS: "JavaSoft\Java Runtime Environment" becomes
            // "SOFTWARE\Wow6432Node\JavaSoft\Java Runtime Environment"; on a 32-bit OS only
            // "SOFTWARE\" is prefixed.
            return (Settings.Is64Bit ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + path;
        }

        private static string FormatSize(double bytes)
        {
            // Divides by 2^30, so 1610612736 bytes print as "1.50 GB"; the separators follow the
            // current culture.
            return String.Format("{0:N2} GB", bytes / (1024 * 1024 * 1024));
        }

        public void CheckDiskInfo()
        {
            // Only ready fixed drives are listed: DriveInfo's size properties throw on a drive
            // that is not ready, and removable, network and optical drives are left out.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                _logger.AddInfo(String.Format("Drive {0} free space: {1} of {2}", drive.Name,
                                              FormatSize(drive.AvailableFreeSpace), FormatSize(drive.TotalSize)));
            }
        }

        public void CheckAvailableRam()
        {
            var computerInfo = new ComputerInfo();
            _logger.AddInfo("Total RAM: " + FormatSize(computerInfo.TotalPhysicalMemory));
            _logger.AddInfo("Available RAM: " + FormatSize(computerInfo.AvailablePhysicalMemory));
        }

        public void CheckScreenResolution()
        {
            // WPF reports these sizes in device-independent units, so on a scaled display they
            // differ from the physical pixel count.
            _logger.AddInfo(String.Format("Screen Resolution: {0}x{1}", SystemParameters.PrimaryScreenWidth,
                                          SystemParameters.PrimaryScreenHeight));
        }

        public void CheckJavaVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SoftwareKey(@"JavaSoft\Java Runtime Environment")))
            {
                // A missing key and a missing CurrentVersion value both count as not installed.
                var version = key == null ? null : key.GetValue("CurrentVersion");
                if (version == null)
                {
                    _logger.AddError("Java is not installed");
                    return;
                }
                _logger.AddInfo("Java Version: " + version);
            }
        }

        public void CheckNetFrameworkVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                var version = key == null ? null : key.GetValue("Version");
                if (version == null)
                {
                    _logger.AddError(".NET Framework 4 is not installed");
                }
                else
                {
                    _logger.AddInfo(".NET Framework Version: " + version);
                }
            }
            // Logged whether or not the 4.x key exists; Environment.Version is the runtime this
            // tool itself runs on.
            _logger.AddInfo("CLR Version: " + Environment.Version);
        }

        public void CheckWorldspanInstalled()
        {
            // The enum value's name is the text searched for in Uninstall display names.
            CheckInstalled(InstallerType.Worldspan.ToString());
        }

        public void CheckSabreInstalled()
        {
            CheckInstalled(InstallerType.Sabre.ToString());
        }

        public void CheckWorldspanVersions()
        {
            CheckVersions(InstallerType.Worldspan.ToString());
        }

        public void CheckSabreVersions()
        {
            CheckVersions(InstallerType.Sabre.ToString());
        }

        public void CheckFilterAgentVersion()
        {
            // Only the first matching entry is reported; if it has no DisplayVersion, the version
            // prints empty.
            var entry = FindUninstallEntries(FilterAgentName).FirstOrDefault();
            if (entry == null)
            {
                _logger.AddError(FilterAgentName + " is not installed");
                return;
            }
            _logger.AddInfo(FilterAgentName + " Version: " + entry.Item2);
        }

        public void CheckFilterAgentRunning()
        {
            // The space is removed, so the process is looked up as "FilterAgent"; any running
            // instance counts.
            if (Process.GetProcessesByName(FilterAgentName.Replace(" ", string.Empty)).Any())
            {
                _logger.AddInfo(FilterAgentName + " is running");
            }
            else
            {
                _logger.AddError(FilterAgentName + " is not running");
            }
        }

        public void CheckEmuapiDll(string installLocation)
        {
            // Example: installLocation "D:\Inst" gives "D:\Inst\<edition
            // name>\gateway.service\emuapi.dll", where the edition folder is always the enum value
            // named here.
            var path = Path.Combine(installLocation, String.Format(@"{0}\gateway.service\emuapi.dll", InstallerType.Sabre));
            if (!File.Exists(path))
            {
                _logger.AddError("emuapi.dll not found: " + path);
                return;
            }
            _logger.AddInfo("emuapi.dll found: " + path);
            // FileVersion comes from the DLL's version resource and prints empty when there is
            // none.
            _logger.AddInfo("emuapi.dll Version: " + FileVersionInfo.GetVersionInfo(path).FileVersion);
        }

        private void CheckInstalled(string edition)
        {
            // Starts a new log section, so later lines fall under this edition's heading until
            // another section is added.
            _logger.AddSection(edition + " Software");
            if (FindUninstallEntries(edition).Any())
            {
                _logger.AddInfo(edition + " software is installed");
            }
            else
            {
                _logger.AddError(edition + " software is not installed");
            }
        }

        private void CheckVersions(string edition)
        {
            // Logs one line per matching entry, in the order the registry enumerates them; nothing
            // is logged when none match.
            foreach (var entry in FindUninstallEntries(edition))
            {
                _logger.AddInfo(String.Format("{0}: {1}", entry.Item1, entry.Item2));
            }
        }

        /// <summary>
        /// Returns DisplayName and DisplayVersion of each Uninstall entry whose name holds the
        /// text, leaving out the gateway's own entries.
        /// </summary>
        private static List<Tuple<string, string>> FindUninstallEntries(string text)
        {
            var entries = new List<Tuple<string, string>>();
            using (var root = Registry.LocalMachine.OpenSubKey(SoftwareKey(@"Microsoft\Windows\CurrentVersion\Uninstall")))
            {
                // A missing Uninstall key yields an empty list instead of an error.
                if (root == null) return entries;
                foreach (var name in root.GetSubKeyNames())
                {
                    using (var subKey = root.OpenSubKey(name))
                    {
                        var displayName = subKey == null ? null : subKey.GetValue("DisplayName") as string;
                        // Contains is a case-sensitive ordinal match. Subkeys without a string
                        // DisplayName are skipped, and a name beginning with GatewayPrefix is
                        // dropped even though it contains the edition text.
                        if (displayName != null && displayName.Contains(text) && !displayName.StartsWith(GatewayPrefix))
                        {
                            // DisplayVersion may be null, and callers then print it as empty text.
                            entries.Add(Tuple.Create(displayName, subKey.GetValue("DisplayVersion") as string));
                        }
                    }
                }
            }
            return entries;
        }
    }
}
