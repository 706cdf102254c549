/*
 * Checks Configuration.Load against a configuration.json written in the fixture's working folder
 * and against the gateway entry the fixture registers. Both tests are in the shared "Install"
 * collection, so they run one at a time against the same registry entry and folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DiagnosticTool.Tests
{
    [Collection("Install")]
    public class ConfigurationTests
    {
        private readonly InstallFixture _install;

        public ConfigurationTests(InstallFixture install)
        {
            _install = install;
        }

        [Fact]
        public void LoadKeepsThisEditionsEntriesAndLinksParents()
        {
            // The "$(InstallerType)" placeholder is written literally; the expected paths below
            // show Load replacing it with the detected edition's name.
            var edition = Path.Combine(_install.InstallLocation, "$(InstallerType)");
            _install.WriteConfiguration((edition, EntryType.Directory, EntryAction.All),
                                        (edition + "/gateway.service", EntryType.Directory, EntryAction.Sabre),
                                        (edition + "/jre", EntryType.Directory, EntryAction.Worldspan),
                                        (edition + "/gateway.service/logs", EntryType.Directory, EntryAction.Ignore));

            var configuration = new Configuration();
            configuration.Load();

            Assert.Equal(InstallerType.Sabre, configuration.InstallerType);
            Assert.Equal(_install.InstallLocation, configuration.InstallLocation);
            // The unfiltered list keeps all four entries. The filtered list drops the other
            // edition's entry but keeps the All and Ignore entries, and it links each entry to its
            // nearest listed ancestor, so logs points to gateway.service.
            Assert.Equal(4, configuration.UnfilteredInstalledItems.Length);
            var sabre = Path.Combine(_install.InstallLocation, "Sabre");
            var items = configuration.InstalledItems;
            Assert.Equal(new[] { sabre, sabre + "/gateway.service", sabre + "/gateway.service/logs" }, items.Select(i => i.Path));
            Assert.Null(items[0].Parent);
            Assert.Same(items[0], items[1].Parent);
            Assert.Same(items[1], items[2].Parent);
        }

        [Fact]
        public void LoadThrowsWithoutConfigurationFile()
        {
            // File.Delete does nothing when the file is already gone.
            File.Delete("configuration.json");

            // Assert.Throws requires exactly Exception, not a derived type.
            Assert.Throws<Exception>(() => new Configuration().Load());
        }
    }
}
