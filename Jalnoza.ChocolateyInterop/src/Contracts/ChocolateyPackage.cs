using System;
using System.Linq;

namespace Jalnoza.ChocolateyInterop.Contracts
{
    /// <summary>
    /// Represents information about a Chocolatey package from a Package Feed
    /// </summary>
    public class ChocolateyPackage
    {
        /// <summary>
        /// Gets or sets the identifier of the Chocolatey package
        /// </summary>
        public string Identifier { get; set; }
        /// <summary>
        /// Gets or sets the Published date and time of the Chocolatey package
        /// </summary>
        public DateTimeOffset Published { get; set; }
        /// <summary>
        /// Gets or sets the Title of the Chocolatey package
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the Version of the Chocolatey package
        /// </summary>
        public Version Version { get; set; }
        /// <summary>
        /// Gets or sets the Description of the Chocolatey package
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the Release Notes of the Chocolatey package
        /// </summary>
        public string ReleaseNotes { get; set; }
    }
}
