using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DiagnosticTool.Tests
{
    /// <summary>
    /// Registers a Sabre gateway installed in a temp folder before anything touches Settings, and
    /// runs the tests of this collection one at a time in a working folder of their own.
    /// </summary>
    public class InstallFixture : IDisposable
    {
        private readonly string _uninstallKey = (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node" : "SOFTWARE")
            + @"\Microsoft\Windows\CurrentVersion\Uninstall\DiagnosticToolTests";
        private readonly string _previousDirectory = Environment.CurrentDirectory;

        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public string InstallLocation => Path.Combine(Root, "install");

        public InstallFixture()
        {
            Directory.CreateDirectory(InstallLocation);
            Directory.CreateDirectory(Path.Combine(Root, "work"));
            Environment.CurrentDirectory = Path.Combine(Root, "work");
            using (var key = Registry.LocalMachine.CreateSubKey(_uninstallKey))
            {
                key.SetValue("DisplayName", "Instant Travel Expert Gateway Service for Sabre");
                key.SetValue("InstallLocation", InstallLocation);
            }
        }

        /// <summary>
        /// Writes configuration.json in the shape Configuration.AddInstalledFile gives it.
        /// </summary>
        public void WriteConfiguration(params (string Path, EntryType Type, EntryAction Action)[] items)
        {
            var entries = items.Select(i => string.Format("{{\"Path\":\"{0}\",\"Type\":\"{1}\",\"Action\":\"{2}\",\"Checksum\":null,\"CanBeZero\":false}}",
                                                          i.Path, i.Type, i.Action));
            File.WriteAllText("configuration.json", "{\"InstalledFiles\":[" + string.Join(",", entries) + "]}");
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_uninstallKey);
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Install")]
    public class InstallCollection : ICollectionFixture<InstallFixture>
    {
    }
}
