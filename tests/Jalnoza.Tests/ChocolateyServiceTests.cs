using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jalnoza.ChocolateyInterop;
using Xunit;

namespace Jalnoza.Tests
{
    /// <summary>
    /// Each test gets a folder of MyApp packages, served online by the feed stand-in on a free
    /// loopback port, and a Chocolatey install folder named by ChocolateyInstall.
    /// </summary>
    public class ChocolateyServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own service, folder
        /// and server.
        /// </summary>
        private readonly ChocolateyService _service = new ChocolateyService();
        /// <summary>
        /// A GUID-named temp folder keeps each test's packages apart; Dispose deletes it with
        /// everything in it.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string _feed;
        private readonly HttpListener _server;

        public ChocolateyServiceTests()
        {
            // 1.10.0 sorts before 1.9.0 as text but after it as a version, so the tests can tell
            // the two orders apart. 1.2.3-beta does not parse as a Version and stands for the
            // unparsable case.
            foreach (var version in new[] { "1.2.3", "1.10.0", "1.9.0", "1.2.3-beta" })
            {
                using (var zip = ZipFile.Open(Path.Combine(_folder, $"MyApp.{version}.nupkg"), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("MyApp.nuspec").Open()))
                {
                    writer.Write($"<package><metadata><id>MyApp</id><version>{version}</version><title>My App</title><description>About</description><releaseNotes>Notes {version}</releaseNotes></metadata></package>");
                }
            }

            // Port 0 lets the operating system choose a free port. The probe is stopped so that
            // HttpListener can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The feed URL has no trailing slash. The prefix passed to Serve adds one, because
            // HttpListener prefixes must end in '/'.
            _feed = $"http://localhost:{port}/feed";
            _server = FeedServer.Program.Serve(_folder, _feed + "/");
        }

        public void Dispose()
        {
            _server.Close();
            // The environment variable is process-wide, so it is cleared for later tests that
            // expect no Chocolatey install.
            Environment.SetEnvironmentVariable("ChocolateyInstall", null);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task LatestPackageInFolderFeed()
        {
            // A local folder path is accepted as a feed in the same way as a URL.
            var package = await _service.GetLatestPackage(_folder, "MyApp");

            Assert.Equal("MyApp", package.Identifier);
            // Expecting 1.10.0 rather than 1.9.0 proves the latest package is chosen by version
            // number, not text order.
            Assert.Equal(new Version(1, 10, 0), package.Version);
            Assert.Equal(new Version(1, 10, 0), await _service.GetLatestVersion(_folder, "MyApp"));
        }

        [Fact]
        public async Task LatestPackageInOnlineFeed()
        {
            var package = await _service.GetLatestPackage(_feed, "MyApp");

            Assert.Equal(new[] { "MyApp", "My App", "About", "Notes 1.10.0" }, new[] { package.Identifier, package.Title, package.Description, package.ReleaseNotes });
            Assert.Equal(new Version(1, 10, 0), package.Version);
            Assert.NotEqual(DateTimeOffset.MinValue, package.Published);
            Assert.Equal(new Version(1, 10, 0), await _service.GetLatestVersion(_feed, "MyApp"));
        }

        [Fact]
        public async Task VersionsInFeedNewestFirst()
        {
            foreach (var feed in new[] { _folder, _feed })
            {
                // A count of 2 keeps only the newest two versions, and both kinds of feed must
                // give the same list.
                Assert.Equal(new[] { new Version(1, 10, 0), new Version(1, 9, 0) }, await _service.GetVersionsInFeed(feed, "MyApp", 2));
                Assert.Equal(new Version(1, 10, 0), (await ChocolateyService.GetPackages(feed, "MyApp", 1)).Single().Version);
            }
        }

        [Fact]
        public async Task UpdateCheck()
        {
            // 1.9.0 is older than the feed's 1.10.0, so an update is expected; the same version as
            // the latest gives false.
            Assert.True(await _service.IsUpdateAvailable(_feed, "MyApp", new Version(1, 9, 0)));
            Assert.False(await _service.IsUpdateAvailable(_folder, "MyApp", new Version(1, 10, 0)));
        }

        [Fact]
        public async Task UnparsableVersionsComeLastAndUnknownPackagesAreEmpty()
        {
            // With room for 10, all four versions come back, and the unparsable 1.2.3-beta is last
            // as null in both kinds of feed.
            Assert.Null((await _service.GetVersionsInFeed(_folder, "MyApp", 10)).Last());
            Assert.Null((await _service.GetVersionsInFeed(_feed, "MyApp", 10)).Last());

            // An unknown id gives an object with null fields, not a null package, while the
            // version methods give an empty list or null.
            var unknown = await _service.GetLatestPackage(_feed, "Other");
            Assert.Null(unknown.Identifier);
            Assert.Null(unknown.Version);
            Assert.Empty(await _service.GetVersionsInFeed(_feed, "Other", 10));
            Assert.Null(await _service.GetLatestVersion(_folder, "Other"));
            Assert.False(await _service.IsUpdateAvailable(_folder, "Other", new Version(1, 0)));
        }

        [Fact]
        public async Task UnsupportedLocationsAndHttpErrorsThrow()
        {
            // A path that names no existing folder and is not a URL is refused with
            // NotSupportedException.
            var missing = Path.Combine(_folder, "missing");

            await Assert.ThrowsAsync<NotSupportedException>(() => _service.GetLatestPackage(missing, "MyApp"));
            await Assert.ThrowsAsync<NotSupportedException>(() => ChocolateyService.GetPackages(missing, "MyApp", 5));
            await Assert.ThrowsAsync<HttpRequestException>(() => _service.GetLatestPackage(_feed + "/missing", "MyApp"));
            await Assert.ThrowsAsync<HttpRequestException>(() => _service.GetVersionsInFeed(_feed + "/missing", "MyApp", 5));
        }

        /// <summary>
        /// Writes choco/config/Chocolatey.config under the test folder with the given sources,
        /// points ChocolateyInstall at choco, and returns the config path.
        /// </summary>
        private string UseChocolateyConfig(string sources)
        {
            var configFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "choco", "config")).FullName, "Chocolatey.config");
            File.WriteAllText(configFile, $"<chocolatey><config /><sources>{sources}</sources></chocolatey>");
            Environment.SetEnvironmentVariable("ChocolateyInstall", Path.Combine(_folder, "choco"));
            return configFile;
        }

        /// <summary>
        /// Returns the source whose id is ReleaseRing, or null when there is none; two such sources
        /// would make SingleOrDefault throw.
        /// </summary>
        private static XElement ReleaseRing(string configFile) =>
            XElement.Load(configFile).Element("sources").Elements().SingleOrDefault(s => (string)s.Attribute("id") == "ReleaseRing");

        [Fact]
        public void ReleaseRingSource()
        {
            // The config has only another source, so no ReleaseRing feed is reported yet.
            var configFile = UseChocolateyConfig("<source id=\"chocolatey\" value=\"https://community.example/api/v2/\" />");
            Assert.Null(_service.ConfiguredExactFeed);

            _service.ConfiguredExactFeed = "https://ring-1.example/nuget";
            Assert.Equal("https://ring-1.example/nuget", _service.ConfiguredExactFeed);
            // A new source gets exactly these seven attribute values in this order: id, URL, four
            // "false" flags and "3".
            Assert.Equal(new[] { "ReleaseRing", "https://ring-1.example/nuget", "false", "false", "false", "false", "3" },
                ReleaseRing(configFile).Attributes().Select(a => a.Value));

            // Setting the feed again replaces the URL of the existing ReleaseRing source.
            _service.ConfiguredExactFeed = "https://ring-2.example/nuget";
            Assert.Equal("https://ring-2.example/nuget", _service.ConfiguredExactFeed);

            // The second removal finds nothing and must not throw; only the original source
            // remains afterwards.
            _service.RemoveConfiguredExactFeed();
            _service.RemoveConfiguredExactFeed();
            Assert.Null(_service.ConfiguredExactFeed);
            Assert.Single(XElement.Load(configFile).Element("sources").Elements());
        }

        [Fact]
        public void SettingTheFeedKeepsTheOtherAttributesOfAnExistingSource()
        {
            // An existing ReleaseRing source carries its own disabled and priority attributes and
            // has no value yet.
            var configFile = UseChocolateyConfig("<source id=\"ReleaseRing\" disabled=\"true\" priority=\"1\" />");

            _service.ConfiguredExactFeed = "https://ring-3.example/nuget";

            var ring = ReleaseRing(configFile);
            Assert.Equal("https://ring-3.example/nuget", (string)ring.Attribute("value"));
            Assert.Equal("true", (string)ring.Attribute("disabled"));
            Assert.Equal("1", (string)ring.Attribute("priority"));
            // Four attributes are id, disabled, priority and the added value, so the setter
            // neither drops nor adds the default flags.
            Assert.Equal(4, ring.Attributes().Count());
        }

        [Fact]
        public void InstallDetection()
        {
            // With ChocolateyInstall unset, the service reports no install.
            Assert.False(_service.IsInstalled);

            // A variable naming a folder that does not exist also counts as not installed; an
            // existing folder counts as installed and becomes InstallDirectory.
            Environment.SetEnvironmentVariable("ChocolateyInstall", Path.Combine(_folder, "missing"));
            Assert.False(_service.IsInstalled);

            Environment.SetEnvironmentVariable("ChocolateyInstall", _folder);
            Assert.True(_service.IsInstalled);
            Assert.Equal(_folder, _service.InstallDirectory);
        }

        [Fact]
        public void FeedCatalogue()
        {
            // The catalogue sizes are fixed: eight current feeds and ten legacy ones.
            Assert.Equal(8, ChocolateyService.AllFeeds.Count);
            Assert.Equal(10, ChocolateyService.LegacyFeeds.Count);
            Assert.Equal(ChocolateyService.AllFeeds.Values, _service.GetFeedUrls());

            // Passing true adds one more URL, 8 + 1 = 9, and the extra one is last and named "No
            // updates".
            var withNoUpdates = _service.GetFeedUrls(true).ToList();
            Assert.Equal(9, withNoUpdates.Count);
            Assert.Equal("No updates", _service.GetFeedName(withNoUpdates.Last()));
            // Name lookup ignores case in the whole URL, for current and legacy feeds alike.
            Assert.Equal("GA ring 1", _service.GetFeedName("HTTPS://dist.vendor.example/feed/exact/RING-1/nuget"));
            Assert.Equal("Beta (Legacy)", _service.GetFeedName("https://LEGACY-feeds.example/f/beta/api/v2"));
            // The legacy no-updates feed is named "No updates", without the "(Legacy)" suffix.
            Assert.Equal("No updates", _service.GetFeedName("https://Legacy-Feeds.example/f/no-updates/api/v2"));
            // An unknown URL is named "Unnamed feed (...)", with the URL in lower case.
            Assert.Equal("Unnamed feed (https://other.example/nuget)", _service.GetFeedName("https://Other.example/NuGet"));
        }
    }
}
