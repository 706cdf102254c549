/*
 * Checks how Upgrade loads and saves the .upgrade JSON file: all five properties are read, a
 * missing property or non-JSON text makes the call return false, and Save replaces only the
 * timestamp. The file sits in the fixture's root, and the collection's serial runs keep the tests
 * from overwriting each other's copy.
 */
using System.IO;
using Xunit;

namespace DiagnosticTool.Tests
{
    [Collection("Install")]
    public class UpgradeTests
    {
        /// <summary>
        /// The version value is kept verbatim, prefix included, and the "date" key is read into
        /// Time.
        /// </summary>
        private const string UpgradeJson =
            "{\"account\":\"acme\",\"date\":\"2026-01-02\",\"version\":\"abcd3.4.1\",\"timestamp\":1234,\"path\":\"/versions/3.4.1/Gateway.Service.zip\"}";

        private readonly string _path;

        public UpgradeTests(InstallFixture install)
        {
            _path = Path.Combine(install.Root, ".upgrade");
        }

        [Fact]
        public void LoadReadsEveryProperty()
        {
            File.WriteAllText(_path, UpgradeJson);
            var upgrade = new Upgrade(null);

            Assert.True(upgrade.Load(_path));
            Assert.Equal("acme", upgrade.Account);
            Assert.Equal("2026-01-02", upgrade.Time);
            Assert.Equal("abcd3.4.1", upgrade.Version);
            Assert.Equal(1234, upgrade.Timestamp);
            Assert.Equal("/versions/3.4.1/Gateway.Service.zip", upgrade.Path);
        }

        [Fact]
        public void LoadReadsAFileTheServiceHoldsOpen()
        {
            File.WriteAllText(_path, UpgradeJson);

            using (new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                // The other handle has write access and shares only reading, so Load must open the
                // file allowing writers.
                Assert.True(new Upgrade(null).Load(_path));
            }
        }

        [Fact]
        public void LoadFailsWhenAPropertyIsMissing()
        {
            // Renaming a single key is enough to make Load report failure.
            File.WriteAllText(_path, UpgradeJson.Replace("\"date\"", "\"day\""));

            Assert.False(new Upgrade(null).Load(_path));
        }

        [Fact]
        public void SaveWritesTheNewTimestampAndKeepsTheRest()
        {
            File.WriteAllText(_path, UpgradeJson);
            var upgrade = new Upgrade(null);

            // Save runs without a prior Load, yet the test expects the other properties to
            // survive, so they must come from the existing file.
            Assert.True(upgrade.Save(_path, upgrade.NewTimeStamp));

            var saved = new Upgrade(null);
            Assert.True(saved.Load(_path));
            // NewTimeStamp is a string, and the saved number must parse back to the same value.
            Assert.Equal(long.Parse(upgrade.NewTimeStamp), saved.Timestamp);
            Assert.Equal("acme", saved.Account);
            Assert.Equal("abcd3.4.1", saved.Version);
            Assert.Equal("/versions/3.4.1/Gateway.Service.zip", saved.Path);
        }

        [Fact]
        public void SaveFailsOnAFileThatIsNotJson()
        {
            File.WriteAllText(_path, "not json");

            // Non-JSON content must make Save return false.
            Assert.False(new Upgrade(null).Save(_path, "1"));
        }
    }
}
