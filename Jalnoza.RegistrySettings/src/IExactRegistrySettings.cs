/*
 * Contract for the registry-backed settings the installer and services read or change. It covers
 * install state and paths, installation and per-database identity, practice details, the server's
 * workstation list with upgrade and reinstall flags, authentication settings and several installer
 * switches. Most members come in get and set pairs, keyed either globally or by a database or
 * workstation name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Jalnoza.ExactVersioning;

namespace Jalnoza.RegistrySettings
{
    public interface IExactRegistrySettings
    {
        /// <summary>
        /// Separate checks for the server install and the workstation install on this machine.
        /// </summary>
        bool IsServerInstalled();
        bool IsWorkstationInstalled();
        string GetInstallCountry();
        ExactVersion GetExactVersion();
        void SetInstallCountry(string country);
        string GetServerInstallRoot();
        string GetWorkstationInstallRoot();
        string GetSourceStagingDirectory();
        string GetSourceRepositoryDirectory();

        /// <summary>
        /// The installation id is nullable on both read and write, so callers must handle a value
        /// that has not been stored yet. RegenerateInstallationIdAndSecret replaces the id and the
        /// secret together.
        /// </summary>
        Guid? GetInstallationId();
        void SetInstallationId(Guid? installationId);
        Guid? GetInstallationSecret();
        void RegenerateInstallationIdAndSecret();

        string GetServerShare();
        string GetServerName();

        /// <summary>
        /// AddDatabase pairs a database name with a path, while RemoveDatabase takes only the name.
        /// </summary>
        void RemoveDatabase(string databaseName);
        void AddDatabase(string databaseName, string path);

        /// <summary>
        /// Unlike the installation values, these return a non-nullable Guid. They pair with the
        /// regenerate, restore and clear methods below.
        /// </summary>
        Guid GetDatabaseIdentifier(string databaseName);
        Guid GetDatabaseSecret(string databaseName);

        /// <summary>
        /// Will throw if a database cannot be found with the passed name - this and DB secret work
        /// together to LICENSE the workstation. Do not create a backdoor with a different method.
        /// </summary>
        void RegenerateIdentifierAndSecret(string databaseName);

        /// <summary>
        /// Will throw if a database cannot be found with the passed name - this and DB secret work
        /// together to LICENSE the workstation. Do not create a backdoor with a different method.
        /// </summary>
        void RestoreIdentifierAndSecret(string databaseName, Guid identifier, Guid secret);
        /// <summary>
        /// Skips over databases with no name (SID was created account) - does not throw if a database cannot be found with the passed name
        /// </summary>
        void ClearIdentifierAndSecret(string databaseName);

        /// <summary>
        /// Sets the practice name and Id. This value may be null if a database is newly created.
        /// In this scenario, the practice details will be set to null. Once set, won't become null again.
        /// This method does not throw.
        /// This method also doesn't throw if key is missing.
        /// This method does not stop at first failure.
        /// </summary>
        void SetPracticeDetails(string databaseName, PracticeDetails details);

        /// <summary>
        /// Gets the details of the named database from the registry.
        /// </summary>
        DatabaseDetails GetDatabaseDetails(string databaseName);

        /// <summary>
        /// Remove the workstation from the Workstations key.
        /// </summary>
        void RemoveWorkstation(string workstation);

        /// <summary>
        /// Adds a new workstation if it does not exist, or overwrites if it does.
        /// </summary>
        void AddOrUpdateWorkstation(ExactWorkstationMachine workstation);

        /// <summary>
        /// Returns a list of workstations on this server
        /// </summary>
        IEnumerable<ExactWorkstationMachine> Workstations { get; }

        /// <summary>
        /// Returns one details record per registered database, the bulk form of GetDatabaseDetails.
        /// </summary>
        IEnumerable<DatabaseDetails> GetAllDatabases();

        /// <summary>
        /// Looks up the executable path of the named service.
        /// </summary>
        string GetServiceExecutablePath(string serviceName);

        string GetOsFriendlyName();

        /// <summary>
        /// Get and set pair for a single feed override string.
        /// </summary>
        string GetSingleUseFeedOverride();
        void SetSingleUseFeedOverride(string feed);
        /// <summary>
        /// Holds two independent flags per workstation, one for reinstall and one for reinstall at
        /// the next upgrade. Each flag has its own setter and query, and the bool argument decides
        /// whether the mark is set or cleared.
        /// </summary>
        void MarkWorkstationForReinstall(string workstationName, bool markForReinstall);
        bool IsWorkstationMarkedForReinstall(string workstationName);
        void MarkWorkstationForReinstallNextUpgrade(string workstationName, bool markForReinstall);
        bool IsWorkstationMarkedForReinstallNextUpgrade(string workstationName);

        /// <summary>
        /// Returns the delimiter separated list of cloud auth domains. Returns null if one hasn't
        /// been configured or there is some other error.
        /// </summary>
        string GetCloudAuthDomains();

        /// <summary>
        /// Sets the delimiter separated list of cloud auth domains. Setting this to null will
        /// clear the values from the registry.
        /// </summary>
        void SetCloudAuthDomains(string domains);

        /// <summary>
        /// Gets Nova's client ID and client secret. Always returns a struct, even if values
        /// aren't configured.
        /// </summary>
        NovaAuthSettings GetNovaAuthSettings(string databaseName);

        /// <summary>
        /// Sets Nova's client ID and client secret. Setting either to null will clear the
        /// value in the registry.
        /// </summary>
        void SetNovaAuthSettings(string databaseName, string clientId, string clientSecret);

        /// <summary>
        /// Get and set pair for verbose web installer logging.
        /// </summary>
        bool GetWebInstallerLogVerbose();

        void SetWebInstallerLogVerbose(bool value);

        /// <summary>
        /// Returns true if the registry currently configures the nested EXACT Installer under
        /// IIS and false otherwise. It's also possible that this key is missing and this is
        /// a valid response.
        /// </summary>
        bool GetInstallerAppEnabled();

        /// <summary>
        /// Configure the IIS app for the EXACT Installer. Use true to register the installer. 
        /// Use false to clear any installer routine registrations in IIS.
        /// </summary>
        void SetInstallerAppEnabled(bool value);

        /// <summary>
        /// Setters that match GetServerInstallRoot and GetWorkstationInstallRoot.
        /// </summary>
        void SetServerInstallRoot(string root);
        void SetWorkstationInstallRoot(string root);

        /// <summary>
        /// Get and set pair for the scheduler subscription polling interval, held as an int.
        /// </summary>
        int GetSchedulerSubscriptionPollingInterval();
        void SetSchedulerSubscriptionPollingInterval(int value);
    }
}
