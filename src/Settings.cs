/*
 * Works out which of two installer types is present, and where, by scanning the registry Uninstall
 * entries by display name, then derives file paths from that. The static constructor runs
 * LoadSettings on first use. The order of its steps matters: the installer type comes first,
 * because the install location, the upgrade and process file paths and the version all depend on
 * InstallerType. When nothing is found, InstallerType keeps its default value, InstallLocation
 * falls back to a path under Program Files, and Version falls back to DefaultVersion.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace DiagnosticTool
{
    public static class Settings
    {
        #region Fields

        public static InstallerType InstallerType;
        public static string UpgradeFileLocation;
        public static string ProcessFileLocation;

        private const string SabreName = "Instant Travel Expert Gateway Service for Sabre";
        private const string WorldspanName = "Instant Travel Expert Gateway Service for Worldspan";
        private const string DefaultVersion = "3.4.0";

        private static string _installLocation;

        private static string _version;

        #endregion

        #region c-tor

        static Settings()
        {
            LoadSettings();
        }

        #endregion

        #region Public properties

        public static string InstallLocation
        {
            get
            {
                // This getter never returns null, so the null checks in CheckUpgradeFile and
                // CheckProcessFile always take the Path.Combine branch.
                return _installLocation ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"ZenviTra Inc\ITE Gateway Service");
            }
        }

        public static string ConfigurationFile
        {
            get
            {
                return "configuration.json";
            }
        }

        public static string Version
        {
            get
            {
                return _version ?? DefaultVersion;
            }
        }

        public static string LauncherFile
        {
            get
            {
                // Built only from Program Files and the installer type, not from InstallLocation,
                // so an install location read from the registry does not change this path.
                return String.Format(@"{0}\ZoomAndGo Inc\ITE Gateway Service\{1}\gateway.service\ZenviTra.Launcher.exe",
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallerType);
            }
        }

        public static string LogsLocation
        {
            get
            {
                return String.Format(@"{0}\ZoomAndGo Inc\ITE Gateway Service\{1}\gateway.service\logs",
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallerType);
            }
        }

        public static bool Is64Bit
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Being public, it can be called again; each call overwrites the detected type, paths and
        /// version.
        /// </summary>
        public static void LoadSettings()
        {
            // On a 64-bit OS this opens the Uninstall key under Wow6432Node, the 32-bit registry
            // view.
            using (var key = Registry.LocalMachine.OpenSubKey(Is64Bit
                ? @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                CheckInstallerType(key, programFiles);
                CheckInstallLocation(key);
                CheckUpgradeFile();
                CheckProcessFile();
                CheckIteVersion(key);
            }
        }

        private static void CheckIteVersion(RegistryKey rootKey)
        {
            _version = ReadVersionFromRegistry(rootKey);
        }

        private static void CheckUpgradeFile()
        {
            UpgradeFileLocation = InstallLocation != null
                ? Path.Combine(InstallLocation, String.Format(@"{0}\gateway.service\.upgrade", InstallerType))
                : null;
        }

        private static void CheckProcessFile()
        {
            ProcessFileLocation = InstallLocation != null
                ? Path.Combine(InstallLocation, String.Format(@"{0}\gateway.service\.process", InstallerType))
                : null;
        }

        /// <summary>
        /// Any other installer type returns null, which makes Version fall back to DefaultVersion.
        /// </summary>
        private static string ReadVersionFromRegistry(RegistryKey rootKey)
        {
            switch (InstallerType)
            {
                case InstallerType.Sabre:
                    return GetValueByName(rootKey, SabreName, "DisplayVersion");
                case InstallerType.Worldspan:
                    return GetValueByName(rootKey, WorldspanName, "DisplayVersion");
                default:
                    return null;
            }
        }

        private static void CheckInstallLocation(RegistryKey rootKey)
        {
            // There is no default case, so other types leave _installLocation null and
            // InstallLocation uses its fallback path.
            switch (InstallerType)
            {
                case InstallerType.Sabre:
                    _installLocation = GetValueByName(rootKey, SabreName, "InstallLocation");
                    break;
                case InstallerType.Worldspan:
                    _installLocation = GetValueByName(rootKey, WorldspanName, "InstallLocation");
                    break;
            }
        }

        private static void CheckInstallerType(RegistryKey rootKey, string programFiles)
        {
            // Worldspan is checked after Sabre, so it wins when both are installed. The
            // default-folder check runs only when neither is in the registry.
            var sabreFound = GetValueByName(rootKey, SabreName, "InstallLocation") != null;
            if (sabreFound)
            {
                InstallerType = InstallerType.Sabre;
            }
            if (GetValueByName(rootKey, WorldspanName, "InstallLocation") != null)
            {
                InstallerType = InstallerType.Worldspan;
            }
            else if (!sabreFound)
            {
                CheckDefaultFolder(programFiles);
            }
        }

        /// <summary>
        /// Reached only when neither registry entry exists; the first folder found sets the type,
        /// and finding neither leaves InstallerType unchanged.
        /// </summary>
        private static void CheckDefaultFolder(string programFiles)
        {
            if (Directory.Exists(Path.Combine(programFiles, @"ZenviTra Inc\ITE Gateway Service\Sabre")))
            {
                InstallerType = InstallerType.Sabre;
            }
            else if (Directory.Exists(Path.Combine(programFiles, @"ZenviTra Inc\ITE Gateway Service\Worldspan")))
            {
                InstallerType = InstallerType.Worldspan;
            }
        }

        /// <summary>
        /// Scans every subkey in order and returns the first whose DisplayName equals name exactly
        /// and which also has valueName set. It returns null when no subkey matches.
        /// </summary>
        public static string GetValueByName(RegistryKey root, string name, string valueName)
        {
            foreach (var subKeyName in root.GetSubKeyNames())
            {
                using (var subKey = root.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                        if (subKey.GetValue("DisplayName") != null && 
                            subKey.GetValue(valueName) != null && 
                            subKey.GetValue("DisplayName").Equals(name))
                        {
                            return subKey.GetValue(valueName).ToString();
                        }
                }
            }
            return null;
        }

        #endregion
    }
}
