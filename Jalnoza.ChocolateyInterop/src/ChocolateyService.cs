/*
 * Looks up package versions in NuGet-style feeds and edits the release-ring source in the
 * Chocolatey configuration. A feed location starting with "http" is queried over HTTP through
 * OData URLs and the Atom XML reply is parsed; any other location must be an existing folder,
 * whose .nupkg file names are parsed instead. Both paths produce ChocolateyPackage objects, which
 * the version and update checks reduce to Version values. The config members reload
 * Chocolatey.config under the folder named by the ChocolateyInstall environment variable on every
 * access and save it straight back after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jalnoza.ChocolateyInterop.Contracts;

namespace Jalnoza.ChocolateyInterop
{
    public class ChocolateyService : IChocolateyService
    {
        /// <summary>
        /// One HttpClient, built on the first online request and shared by every instance and call.
        /// </summary>
        private static Lazy<HttpClient> _client = new Lazy<HttpClient>(() => new HttpClient());
        private const string ChocolateyInstallDirectoryEnvironmentVariableKey = "ChocolateyInstall";
        internal const string NoUpdatesFeedUri = "https://dist.vendor.example/feed/exact/no-updates/nuget";
        internal const string NoUpdatesLegacyFeedUri = "https://legacy-feeds.example/f/no-updates/api/v2";
        /// <summary>
        /// Needs the ChocolateyInstall environment variable to be set, because InstallDirectory
        /// feeds Path.Combine directly.
        /// </summary>
        private string ChocolateyConfigFile => Path.Combine(InstallDirectory, "config", "Chocolatey.config");
        /// <summary>
        /// Loads the file again on every read, so each caller works on its own copy and sees
        /// changes saved since.
        /// </summary>
        private XElement ChocolateyConfig => XElement.Load(ChocolateyConfigFile);

        /// <summary>
        /// Builds a new dictionary on every access, so a caller that changes it affects no one
        /// else. The URLs are all lowercase, which GetFeedName relies on.
        /// </summary>
        public static Dictionary<string, string> AllFeeds => new Dictionary<string, string>
        {
            ["Beta"] = "https://dist.vendor.example/feed/exact/beta/nuget",
            ["GA ring 1"] = "https://dist.vendor.example/feed/exact/ring-1/nuget",
            ["GA ring 2"] = "https://dist.vendor.example/feed/exact/ring-2/nuget",
            ["GA ring 3"] = "https://dist.vendor.example/feed/exact/ring-3/nuget",
            ["GA ring 4"] = "https://dist.vendor.example/feed/exact/ring-4/nuget",
            ["GA ring 5"] = "https://dist.vendor.example/feed/exact/ring-5/nuget",
            ["GA ring 6"] = "https://dist.vendor.example/feed/exact/ring-6/nuget",
            ["GA corporate"] = "https://dist.vendor.example/feed/exact/corp-stable/nuget",
        };

        public static Dictionary<string, string> LegacyFeeds => new Dictionary<string, string>
        {
            ["Beta (Legacy)"] = "https://legacy-feeds.example/f/beta/api/v2",
            ["GA ring 1 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-1/api/v2",
            ["GA ring 2 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-2/api/v2",
            ["GA ring 3 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-3/api/v2",
            ["GA ring 4 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-4/api/v2",
            ["GA ring 5 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-5/api/v2",
            ["GA ring 6 (Legacy)"] = "https://legacy-feeds.example/f/ga-ring-6/api/v2",
            ["GA corporate (Legacy)"] = "https://legacy-feeds.example/f/stable-corporate-ring/api/v2",
            ["Netherlands (Legacy)"] = "https://legacy-feeds.example/f/netherlands/api/v2",
            ["Parked Win7 (Legacy)"] = "https://legacy-feeds.example/f/parked-win7/api/v2",
        };

        /// <summary>
        /// Any "http" prefix, https included, goes online; every other location must be an existing
        /// directory, otherwise NotSupportedException is thrown.
        /// </summary>
        public async Task<ChocolateyPackage> GetLatestPackage(string feedLocation, string id)
        {
            if (feedLocation.ToLower().StartsWith("http"))
            {
                return await GetLatestPackageFromOnlineFeed(feedLocation, id);
            }
            else if (Directory.Exists(feedLocation))
            {
                return GetLatestPackageFromFileSystem(feedLocation, id);
            }

            throw new NotSupportedException("feed location type is not supported");
        }

        private static async Task<ChocolateyPackage> GetLatestPackageFromOnlineFeed(string feedLocation, string id)
        {
            // The query filters on IsLatestVersion, so the feed is expected to return only the
            // newest entry.
            using (var response = await _client.Value.GetAsync(GetUriForLatestVersion(feedLocation, id)))
            {
                // HTTP error statuses throw here, before any XML is parsed.
                response.EnsureSuccessStatusCode();
                XElement root;
                try
                {
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        root = XElement.Load(stream);
                    }
                }
                catch (Exception e)
                {
                    var uri = GetUriForLatestVersion(feedLocation, id);
                    var content = await response.Content.ReadAsStringAsync();
                    throw new FormatException("Response from " + uri + " was not valid XML. Cannot continue. Raw content string: " + content, e);
                }

                // Names are compared by local name only, so the Atom and OData namespaces need not be
                // known. The last entry is taken if several arrive.
                var entry = root?.Elements().LastOrDefault(element => element.Name.LocalName == "entry");
                var property = entry?.Descendants().FirstOrDefault(d => d.Name.LocalName == "properties");
                // With no entry or no properties, every string is null, Published falls back to
                // DateTimeOffset.MinValue and Version to null.
                return new ChocolateyPackage
                {
                    Identifier = GetPropertyValueByName(property, "Id"),
                    Published = DateTimeOffset.TryParse(GetPropertyValueByName(property, "Published"), out DateTimeOffset published) ? published : DateTimeOffset.MinValue,
                    Title = GetPropertyValueByName(property, "Title"),
                    Version = Version.TryParse(GetPropertyValueByName(property, "Version") ?? string.Empty, out Version version) ? version : null,
                    Description = GetPropertyValueByName(property, "Description"),
                    ReleaseNotes = GetPropertyValueByName(property, "ReleaseNotes"),
                };
            }
        }

        /// <summary>
        /// Returns null when the folder holds no matching files; files whose names do not parse
        /// still appear, with a null Version.
        /// </summary>
        private static ChocolateyPackage GetLatestPackageFromFileSystem(string feedLocation, string id)
        {
            return Directory.GetFiles(feedLocation, $"{id}.*.nupkg")
                .Select(file =>
                {
                    // The doubled braces produce the quantifier {1,3}, so versions have two to
                    // four numeric parts. Example: id "MyApp" and "MyApp.1.2.3.nupkg" give
                    // VersionNumber "1.2.3"; "MyApp.1.2.3-beta.nupkg" or "MyApp.Extras.1.0.nupkg"
                    // also pass the file glob but fail here, giving a null Version.
                    string packageFileRegex = $@"\s*(?<id>{Regex.Escape(id)})\.(?<VersionNumber>\d+(?:\.\d+){{1,3}})\.nupkg";
                    var match = Regex.Match(Path.GetFileName(file), packageFileRegex, RegexOptions.IgnoreCase);
                    return new ChocolateyPackage
                    {
                        Identifier = id,
                        Version = match.Success && Version.TryParse(match.Groups["VersionNumber"].Value, out var version) ? version : null,
                    };
                })
                .ToList()
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        private static string GetUriForLatestVersion(string feedLocation, string id)
        {
            // %27 is an encoded single quote, which wraps the id as an OData string literal.
            return feedLocation + $"/FindPackagesById()?id=%27{id}%27&$filter=IsLatestVersion";
        }

        public async Task<Version> GetLatestVersion(string feedLocation, string id)
        {
            var package = await GetLatestPackage(feedLocation, id);
            // Callers get only the version; the other fields are dropped.
            return package?.Version;
        }

        private static string GetUriForVersionsInDescendingOrder(string feedLocation, string id, int maximumAmount = 20)
        {
            // At most maximumAmount entries, newest first, so the server does the sorting and
            // limiting; the default is 20.
            return $"{feedLocation}/FindPackagesById()?id=%27{id}%27&$orderby=Version desc&$top={maximumAmount}";
        }

        /// <summary>
        /// Uses the same prefix and directory rule as GetLatestPackage.
        /// </summary>
        public static async Task<IEnumerable<ChocolateyPackage>> GetPackages(string feedLocation, string id, int maximumAmount)
        {
            if (feedLocation.ToLower().StartsWith("http"))
            {
                return await GetPackagesFromOnlineFeed(feedLocation, id, maximumAmount);
            }
            else if (Directory.Exists(feedLocation))
            {
                return GetPackagesFromFileSystem(feedLocation, id, maximumAmount);
            }

            throw new NotSupportedException("feed location type is not supported");
        }

        /// <summary>
        /// Same file-name parsing as GetLatestPackageFromFileSystem, but it keeps up to
        /// maximumAmount packages instead of only the first.
        /// </summary>
        private static IEnumerable<ChocolateyPackage> GetPackagesFromFileSystem(string feedLocation, string id, int maximumAmount)
        {
            return Directory.GetFiles(feedLocation, $"{id}.*.nupkg")
                .Select(file =>
                {
                    string packageFileRegex = $@"\s*(?<id>{Regex.Escape(id)})\.(?<VersionNumber>\d+(?:\.\d+){{1,3}})\.nupkg";
                    var match = Regex.Match(Path.GetFileName(file), packageFileRegex, RegexOptions.IgnoreCase);
                    return new ChocolateyPackage
                    {
                        Identifier = id,
                        Version = match.Success && Version.TryParse(match.Groups["VersionNumber"].Value, out var version) ? version : null,
                    };
                })
                .ToList()
                .OrderByDescending(p => p.Version)
                .Take(maximumAmount);
        }

        private static async Task<IEnumerable<ChocolateyPackage>> GetPackagesFromOnlineFeed(string feedLocation, string id, int maximumAmount)
        {
            using (var response = await _client.Value.GetAsync(GetUriForVersionsInDescendingOrder(feedLocation, id, maximumAmount)))
            {
                response.EnsureSuccessStatusCode();
                XElement root;
                try
                {
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        root = XElement.Load(stream);
                    }
                }
                catch (Exception e)
                {
                    var uri = GetUriForVersionsInDescendingOrder(feedLocation, id, maximumAmount);
                    var content = await response.Content.ReadAsStringAsync();
                    throw new FormatException("Response from " + uri + " was not valid XML. Cannot continue. Raw content string: " + content, e);
                }

                // Collects the properties element of every entry, keeping the newest-first order the
                // server returned.
                var properties = root?.Elements().Where(element => element.Name.LocalName == "entry").Descendants().Where(d => d.Name.LocalName == "properties");
                // The Select is deferred, so each package is built only when the caller enumerates the
                // result, and again on each new enumeration.
                var packages = properties.Select(property => new ChocolateyPackage
                {
                    Identifier = GetPropertyValueByName(property, "Id"),
                    Published = DateTimeOffset.TryParse(GetPropertyValueByName(property, "Published"), out DateTimeOffset published) ? published : DateTimeOffset.MinValue,
                    Title = GetPropertyValueByName(property, "Title"),
                    Version = Version.TryParse(GetPropertyValueByName(property, "Version") ?? string.Empty, out Version version) ? version : null,
                    Description = GetPropertyValueByName(property, "Description"),
                    ReleaseNotes = GetPropertyValueByName(property, "ReleaseNotes"),
                });
                return packages;
            }
        }

        public async Task<IEnumerable<Version>> GetVersionsInFeed(string feedLocation, string id, int maximumAmount)
        {
            var packages = await GetPackages(feedLocation, id, maximumAmount);
            // Versions that could not be parsed show up as null items.
            return packages.Select(p => p.Version);
        }

        /// <summary>
        /// True only when the variable is non-blank and names a folder that exists.
        /// </summary>
        public bool IsInstalled => !string.IsNullOrWhiteSpace(InstallDirectory) && Directory.Exists(InstallDirectory);

        public string InstallDirectory => Environment.GetEnvironmentVariable(ChocolateyInstallDirectoryEnvironmentVariableKey);

        /// <summary>
        /// Tolerates a null container and a missing property, returning null in both cases; the
        /// first matching descendant by local name wins.
        /// </summary>
        internal static string GetPropertyValueByName(XElement properties, string name)
        {
            XElement element = properties?.Descendants().FirstOrDefault(p => p.Name.LocalName == name);
            return element?.Value;
        }

        private XElement GetReleaseRing(XContainer root) => GetSourceById(root, "ReleaseRing");

        /// <summary>
        /// Searches every descendant of the top-level sources element, not only its direct
        /// children, and returns the first whose id attribute equals the given id. A missing
        /// container or sources element gives null.
        /// </summary>
        private XElement GetSourceById(XContainer root, string id)
        {
            if (root == null) return null;
            var sources = root.Element("sources");
            if (sources == null) return null;
            var descendants = sources.Descendants();
            if (descendants == null) return null;
            return descendants.FirstOrDefault(d => d.Attribute("id")?.Value == id);
        }

        /// <summary>
        /// Does nothing when there is no ReleaseRing source, so calling it twice is harmless.
        /// Otherwise it removes the element and rewrites the file.
        /// </summary>
        public void RemoveConfiguredExactFeed()
        {
            var config = ChocolateyConfig;
            if (config == null) return;

            var releaseRing = GetReleaseRing(config);
            if (releaseRing == null) return;

            releaseRing.Remove();
            config.Save(ChocolateyConfigFile);
        }

        public string ConfiguredExactFeed
        {
            // Null when no ReleaseRing source exists or it has no value attribute.
            get => GetReleaseRing(ChocolateyConfig)?.Attribute("value")?.Value;
            set
            {
                // Loads once and edits that same tree, so the save below writes every change
                // together.
                var config = ChocolateyConfig;
                if (config == null) throw new InvalidOperationException("Could not find root node in chocolatey config");

                var releaseRing = GetReleaseRing(config);
                if (releaseRing == null)
                {
                    // A new source gets fixed defaults: enabled, no proxy bypass, not self-service
                    // or admin-only, priority 3. XAttribute writes the booleans as "false".
                    var newElem = new XElement("source",
                        new XAttribute("id", "ReleaseRing"),
                        new XAttribute("value", value),
                        new XAttribute("disabled", false),
                        new XAttribute("bypassProxy", false),
                        new XAttribute("selfService", false),
                        new XAttribute("adminOnly", false),
                        new XAttribute("priority", 3));
                    // Appended as a direct child of sources, which GetSourceById will find again
                    // later.
                    var sourcesElem = config.Element("sources");
                    if (sourcesElem == null) throw new InvalidOperationException("Could not find sources node in chocolatey config");
                    sourcesElem.Add(newElem);
                }
                else
                {
                    // An existing source keeps all its other attributes; only value is added or
                    // replaced.
                    var valueAttributeInRing = releaseRing.Attribute("value");
                    if (valueAttributeInRing == null)
                    {
                        releaseRing.Add(new XAttribute("value", value));
                    }
                    else
                    {
                        valueAttributeInRing.Value = value;
                    }
                }
                config.Save(ChocolateyConfigFile);
            }
        }

        public async Task<bool> IsUpdateAvailable(string feedLocation, string id, Version currentVersion)
        {
            var packageInFeed = await GetLatestPackage(feedLocation, id);
            // Compares only the newest version in the feed. Example: feed 1.2.0 against current
            // 1.1.9 gives true; equal versions give false.
            return packageInFeed?.Version > currentVersion;
        }

        public string GetFeedName(string feedUri)
        {
            feedUri = feedUri.ToLowerInvariant();

            if (AllFeeds.ContainsValue(feedUri))
            {
                return AllFeeds.First(feed => feed.Value.Equals(feedUri, StringComparison.OrdinalIgnoreCase)).Key;
            }

            if (LegacyFeeds.ContainsValue(feedUri))
            {
                return LegacyFeeds.First(feed => feed.Value.Equals(feedUri, StringComparison.OrdinalIgnoreCase)).Key;
            }

            // The no-updates URLs are also lowercase, so they compare safely with the lowered
            // input. An unknown URL is returned in its lowercased form inside the label.
            return feedUri == NoUpdatesFeedUri || feedUri == NoUpdatesLegacyFeedUri ? "No updates" : $"Unnamed feed ({feedUri})";
        }

        /// <summary>
        /// Yields only the current feeds, in dictionary order; legacy feeds are never included. The
        /// no-updates feed comes last and only when requested. Values are produced lazily as the
        /// caller iterates.
        /// </summary>
        public IEnumerable<string> GetFeedUrls(bool includeNoUpdates = false)
        {
            foreach (var url in AllFeeds.Select(feed => feed.Value))
            {
                yield return url;
            }

            if (includeNoUpdates)
            {
                yield return NoUpdatesFeedUri;
            }
        }
    }
}
