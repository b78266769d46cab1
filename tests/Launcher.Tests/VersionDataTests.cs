/*
 * Builds JSON version bundles from fixed entries, reads each key into a VersionType, and checks
 * which bundles count as null. A bundle with every entry, or every entry except admin-client, is
 * expected to be non-null. An updater whose version is empty or absent is expected to make the
 * whole bundle null.
 */
using Launcher;
using SimpleJSON;
using Xunit;

namespace Launcher.Tests
{
    public class VersionDataTests
    {
        const string Client = "\"client\": {\"file\": \"http://127.0.0.1:8099/client.zip\", \"version\": \"1.4.2\"}";
        const string Workshop = "\"workshop\": {\"file\": \"http://127.0.0.1:8099/workshop.zip\", \"version\": \"0.9\"}";
        /// <summary>
        /// The launcher version is a JSON number rather than a string, so the first test also
        /// covers reading a numeric version as text.
        /// </summary>
        const string LauncherEntry = "\"launcher\": {\"file\": \"http://127.0.0.1:8099/Launcher.exe\", \"version\": 7}";
        const string Updater = "\"updater\": {\"file\": \"http://127.0.0.1:8099/Updater.exe\", \"version\": \"3\"}";
        const string AdminClient = "\"admin-client\": {\"file\": \"http://127.0.0.1:8099/admin.zip\", \"version\": \"2.0\"}";

        // Reads the bundle as MainWindow.buildVersionData does.
        static VersionData Read(string bundle)
        {
            JSONNode node = JSON.Parse(bundle);
            VersionData versionData = new VersionData();
            versionData.Client = new VersionType(node["client"], "client");
            versionData.Workshop = new VersionType(node["workshop"], "workshop");
            versionData.Launcher = new VersionType(node["launcher"], "launcher");
            versionData.Updater = new VersionType(node["updater"], "updater");
            versionData.AdminClient = new VersionType(node["admin-client"], "admin-client");
            return versionData;
        }

        static string Bundle(params string[] entries)
        {
            // Wraps the entries in one object after a fixed maintenance field, so Bundle(Client,
            // Updater) gives {"maintenance": false, "client": {...}, "updater": {...}}.
            return "{\"maintenance\": false, " + string.Join(", ", entries) + "}";
        }

        [Fact]
        public void CompleteBundleHoldsEachEntry()
        {
            VersionData data = Read(Bundle(Client, Workshop, LauncherEntry, Updater, AdminClient));

            Assert.False(data.isNull);
            Assert.Equal("http://127.0.0.1:8099/client.zip", data.Client.File);
            Assert.Equal("1.4.2", data.Client.Version);
            // The numeric 7 comes back as the string "7".
            Assert.Equal("7", data.Launcher.Version);
            Assert.Equal("3", data.Updater.Version);
            Assert.Equal("http://127.0.0.1:8099/admin.zip", data.AdminClient.File);
        }

        [Fact]
        public void BundleWithoutAdminClientIsNotNull()
        {
            VersionData data = Read(Bundle(Client, Workshop, LauncherEntry, Updater));

            Assert.False(data.isNull);
            // The missing key yields a null entry with a null File, while the bundle as a whole
            // stays non-null, so admin-client is optional.
            Assert.True(data.AdminClient.isNull);
            Assert.Null(data.AdminClient.File);
        }

        [Theory]
        [InlineData("\"updater\": {\"file\": \"http://127.0.0.1:8099/Updater.exe\", \"version\": \"\"}")]
        [InlineData("\"updater\": {\"file\": \"http://127.0.0.1:8099/Updater.exe\"}")]
        public void BundleWithoutUpdaterVersionIsNull(string updater)
        {
            // Both cases, an empty version string and no version key, must make the whole bundle
            // null even though every other entry is complete.
            Assert.True(Read(Bundle(Client, Workshop, LauncherEntry, updater, AdminClient)).isNull);
        }
    }
}
