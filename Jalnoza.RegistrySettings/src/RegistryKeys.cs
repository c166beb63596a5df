/*
 * Keeps in one place the registry value names, subkey names and related strings that the settings
 * code reads and writes. Several constants hold values that differ from their names, so search by
 * the stored string when tracing a setting. The nested Workstation class holds the names used for
 * one workstation's entries under the Workstations key.
 */
namespace Jalnoza.RegistrySettings
{
    internal static class RegistryKeys
    {
        internal const string Identifier = "Identifier";
        internal const string InstallRoot = "InstallRoot";
        /// <summary>
        /// Stored under the value name UniqueIdentifier, not InstallationId.
        /// </summary>
        internal const string InstallationId = "UniqueIdentifier";
        /// <summary>
        /// These two are mutex names, not registry entries.
        /// </summary>
        internal const string InstallationIdMutexName = "ExactInstallationIdPopulation";
        internal const string InstallationSecretMutexName = "ExactInstallationSecretPopulation";
        internal const string InstallationType = "InstallationType";
        internal const string ProductName = "ProductName";
        /// <summary>
        /// A file name, not a registry value name.
        /// </summary>
        internal const string VersionedDll = "dent.dll";
        internal const string Version = "Version";
        internal const string ImagePath = "ImagePath";
        /// <summary>
        /// Stored as WorkstationDirectoryOverride.
        /// </summary>
        internal const string SourceStagingDirectory = "WorkstationDirectoryOverride";
        internal const string Country = "Country";
        internal const string CountryVersion = "CountryVersion";
        internal const string Secret = "Secret";
        internal const string PracticeName = "PracticeName";
        internal const string PracticeId = "PracticeId";
        internal const string Databases = "Databases";
        internal const string DatabaseName = "DatabaseName";
        /// <summary>
        /// The database path value is named just Path.
        /// </summary>
        internal const string DatabasePath = "Path";
        internal const string SingleUseFeedOverride = "SingleUseFeedOverride";
        internal const string CloudAuthDomains = "CloudAuthDomains";
        internal const string NovaClientId = "NovaClientId";
        internal const string NovaClientSecret = "NovaClientSecret";
        internal const string WebInstallerLogVerbose = "WebInstallerLogVerbose";
        /// <summary>
        /// A full subkey path rather than a single value name.
        /// </summary>
        internal const string SoftwareMicrosoftWindowsNtCurrentVersion = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        internal const string InstallerAppEnabled = "InstallerAppEnabled";
        internal const string SchedulerSubscriptionPollingInterval = "SchedulerSubscriptionPollingInterval";

        /// <summary>
        /// Value names for each workstation entry. Version repeats the string of the outer Version
        /// constant.
        /// </summary>
        internal static class Workstation
        {
            internal const string Key = "Workstations";
            internal const string Name = "Name";
            internal const string Version = "Version";
            internal const string UpgradeStatus = "UpgradeStatus";
            internal const string StatusDetails = "StatusDetails";
            internal const string StatusLastUpdated = "StatusLastUpdated";
            internal const string StatusDownloadStarted = "StatusDownloadStarted";
            internal const string StatusInstallationStarted = "StatusInstallationStarted";
            internal const string MarkedForReinstall = "MarkedForReinstall";
            internal const string MarkForReinstallNextUpgrade = "MarkForReinstallNextUpgrade";
            internal const string TelemetryDimensions = "TelemetryDimensions";
        }
    }
}
