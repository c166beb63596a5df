using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalnoza.ChocolateyInterop.Contracts
{
    /// <summary>
    /// Represents an interface which can interact with a local Chocolatey installation.
    /// </summary>
    public interface IChocolateyService
    {
        /// <summary>
        /// Removes the currently configured exact-name-based feed from the Chocolatey configuration.
        /// </summary>
        void RemoveConfiguredExactFeed();
        /// <summary>
        /// Attaches or Gets the currently configured exact-name-based feed in the Chocolatey configuration.
        /// </summary>
        string ConfiguredExactFeed { get; set; }
        /// <summary>
        /// Gets a value indicating whether the Chocolatey command-line tool is installed locally or not.
        /// </summary>
        bool IsInstalled { get; }
        /// <summary>
        /// Gets the directory of the local Chocolatey installation
        /// </summary>
        string InstallDirectory { get; }

        /// <summary>
        /// Gets the latest version of a Chocolatey package from a feed
        /// </summary>
        /// <param name="feedLocation">Feed Name or URL to search in</param>
        /// <param name="id">Chocolatey package Identifier to search for</param>
        /// <returns>A Task object which returns a Chocolatey package</returns>
        Task<ChocolateyPackage> GetLatestPackage(string feedLocation, string id);
        /// <summary>
        /// Gets the latest Version of a Chocolatey package
        /// </summary>
        /// <param name="feedLocation">Feed Name or URL to search in</param>
        /// <param name="id">Chocolatey package Identifier to search for</param>
        /// <returns>A Task object which returns a Version object if found or NULL if not found</returns>
        Task<Version> GetLatestVersion(string feedLocation, string id);
        /// <summary>
        /// Gets all versions of a package found in the feed.
        /// </summary>
        /// <param name="feedLocation">Feed Name or URL to search in</param>
        /// <param name="id">Chocolatey package Identifier to search for</param>
        /// <param name="maximumAmount">Maximum amount of versions to return</param>
        /// <returns>A Task object which returns a Version enumeration</returns>
        Task<IEnumerable<Version>> GetVersionsInFeed(string feedLocation, string id, int maximumAmount);
        /// <summary>
        /// Gets a value indicating whether an update is available in the feed or not.
        /// </summary>
        /// <param name="feedLocation">Feed Name or URL to search in</param>
        /// <param name="id">Chocolatey package Identifier to search for</param>
        /// <param name="currentVersion">Version to compare the feed version with</param>
        /// <returns>A Task object which returns a bool value indicating whether an update is available (TRUE) or not (FALSE)</returns>
        Task<bool> IsUpdateAvailable(string feedLocation, string id, Version currentVersion);

        /// <summary>
        /// Gets the Feed Name of a feed location or URL
        /// </summary>
        string GetFeedName(string feed);
        /// <summary>
        /// Gets the Feed Urls found in Chocolatey Configuration
        /// </summary>
        /// <param name="includeNoUpdates">if set to <c>true</c> no updates feed will be included. Use this for features which require Chocolatey commands. By default, <c>false</c></param>
        IEnumerable<string> GetFeedUrls(bool includeNoUpdates = false);
    }
}
