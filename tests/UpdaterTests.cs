/*
 * Checks that Updater.UpdateConfiguration rewrites configuration.json against the files on disk,
 * using the shared install fixture.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DiagnosticTool.Tests
{
    [Collection("Install")]
    public class UpdaterTests
    {
        private readonly InstallFixture _install;

        public UpdaterTests(InstallFixture install)
        {
            _install = install;
        }

        [Fact]
        public void UpdateConfigurationRefreshesChecksumsAndAppendsNewFiles()
        {
            // listed.txt is in the configuration and found.txt exists only on disk; jre belongs to
            // the other edition and is never created.
            var sabre = Path.Combine(_install.InstallLocation, "Sabre");
            Directory.CreateDirectory(sabre);
            File.WriteAllText(Path.Combine(sabre, "listed.txt"), "listed");
            File.WriteAllText(Path.Combine(sabre, "found.txt"), "found");
            var edition = Path.Combine(_install.InstallLocation, "$(InstallerType)");
            _install.WriteConfiguration((edition, EntryType.Directory, EntryAction.All),
                                        (edition + "/listed.txt", EntryType.File, EntryAction.All),
                                        (edition + "/jre", EntryType.Directory, EntryAction.Worldspan));
            var configuration = new Configuration();
            configuration.Load();

            new Updater().UpdateConfiguration(configuration);

            var written = new Configuration();
            written.LoadUnfilteredConfiguration();
            var items = written.InstalledItems;
            // The rewritten file keeps the existing entries in order, including the other
            // edition's jre with its action. It appends the unlisted file last as a File entry for
            // All editions, and the paths come back resolved to the edition folder.
            Assert.Equal(new[] { sabre, sabre + "/listed.txt", sabre + "/jre", sabre + "/found.txt" }, items.Select(i => i.Path));
            // The stored checksum must equal the current hash of the file on disk.
            Assert.Equal(HashCalculator.Calculate(sabre + "/listed.txt"), items[1].Checksum);
            Assert.Equal(EntryAction.Worldspan, items[2].Action);
            Assert.Equal(EntryType.File, items[3].Type);
            Assert.Equal(EntryAction.All, items[3].Action);
        }
    }
}
