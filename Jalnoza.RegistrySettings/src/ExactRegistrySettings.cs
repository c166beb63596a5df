/*
 * Reads and writes install, database and workstation settings through ExactRegistrySettingsHelper,
 * with values split between a server location and a workstation location. Many operations first
 * call IsServerInstalled, which only checks that the server InstallRoot value exists, and throw
 * InvalidOperationException when it is absent. Database entries live under Databases, keyed by the
 * standardized database name, and keep the original spelling in a DatabaseName value. Workstation
 * entries live under Workstations, keyed by the trimmed, upper-cased machine name. Installation
 * GUIDs are created on first read under a named GlobalMutex, and booleans and integers are stored
 * as strings and parsed back with defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace Jalnoza.RegistrySettings
{
    public class ExactRegistrySettings : IExactRegistrySettings
    {
        /// <summary>
        /// An install counts as present only when its InstallRoot value reads as non-null; other
        /// values such as CountryVersion play no part.
        /// </summary>
        public bool IsServerInstalled()
        {
            return ExactRegistrySettingsHelper.ReadExactServerRegistryKey("InstallRoot") != null;
        }

        public bool IsWorkstationInstalled()
        {
            return ExactRegistrySettingsHelper.ReadExactWorkstationRegistryKey("InstallRoot") != null;
        }

        /// <summary>
        /// The server value wins when present, and the workstation value is read only when the
        /// server one is null. The as-cast yields null rather than throwing if the stored value is
        /// not a string.
        /// </summary>
        public string GetInstallCountry()
        {
            return (ExactRegistrySettingsHelper.ReadExactServerRegistryKey("CountryVersion") ?? ExactRegistrySettingsHelper.ReadExactWorkstationRegistryKey("CountryVersion")) as string;
        }

        /// <summary>
        /// Looks for dent.dll in the server root first and then in the workstation root. It falls
        /// through to the workstation when the server is installed but its file is missing, and
        /// returns null when neither root holds the file.
        /// </summary>
        private FileVersionInfo GetDentAssemblyVersionInfo()
        {
            if (IsServerInstalled())
            {
                var exactRoot = GetServerInstallRoot();
                if (exactRoot != null && File.Exists(Path.Combine(exactRoot, "dent.dll")))
                {
                    return FileVersionInfo.GetVersionInfo(Path.Combine(exactRoot, "dent.dll"));
                }
            }
            if (IsWorkstationInstalled())
            {
                var exactRoot = GetWorkstationInstallRoot();
                if (exactRoot != null && File.Exists(Path.Combine(exactRoot, "dent.dll")))
                {
                    return FileVersionInfo.GetVersionInfo(Path.Combine(exactRoot, "dent.dll"));
                }
            }
            return null;
        }

        public ExactVersioning.ExactVersion GetExactVersion()
        {
            // Throws FileNotFoundException instead of building a version when no dent.dll is
            // found.
            return new ExactVersioning.ExactVersion(GetDentAssemblyVersionInfo() ?? throw new FileNotFoundException("Could not find exact install files necessary to determine installed version (Dent.dll)"));
        }

        /// <summary>
        /// Writes both locations whether or not each install is present, so a later
        /// GetInstallCountry returns this value from either one.
        /// </summary>
        public void SetInstallCountry(string country)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(country, "CountryVersion");
            ExactRegistrySettingsHelper.WriteExactWorkstationRegistryKey(country, "CountryVersion");
        }

        public string GetServerInstallRoot()
        {
            return ExactRegistrySettingsHelper.ReadExactServerRegistryKey("InstallRoot")?.ToString();
        }

        public string GetWorkstationInstallRoot()
        {
            return ExactRegistrySettingsHelper.ReadExactWorkstationRegistryKey("InstallRoot")?.ToString();
        }

        public void SetServerInstallRoot(string root)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(root, "InstallRoot");
        }

        public void SetWorkstationInstallRoot(string root)
        {
            ExactRegistrySettingsHelper.WriteExactWorkstationRegistryKey(root, "InstallRoot");
        }

        /// <summary>
        /// Reads the WorkstationDirectoryOverride value through ReadMagicToolboxRegistryKey rather
        /// than from the server or workstation location, and returns null when it is unset.
        /// </summary>
        public string GetSourceStagingDirectory()
        {
            return ExactRegistrySettingsHelper.ReadMagicToolboxRegistryKey("WorkstationDirectoryOverride")?.ToString();
        }

        /// <summary>
        /// Takes the same override directory as GetSourceStagingDirectory and climbs three parent
        /// levels; for example C:\a\b\c\d gives C:\a. Returns null when the override is unset, when
        /// the directory does not exist, or when it has fewer than three ancestors (C:\a\b gives
        /// null).
        /// </summary>
        public string GetSourceRepositoryDirectory()
        {
            var sourceStagingDirectory = ExactRegistrySettingsHelper.ReadMagicToolboxRegistryKey("WorkstationDirectoryOverride")?.ToString();
            if (sourceStagingDirectory is null || !Directory.Exists(sourceStagingDirectory))
            {
                return null;
            }

            var dirInfo = new DirectoryInfo(sourceStagingDirectory);
            return dirInfo.Parent?.Parent?.Parent?.FullName;
        }

        /// <summary>
        /// The server path is taken whenever a server is installed, even if a workstation is
        /// installed too. Otherwise the workstation path runs, and it throws
        /// InvalidOperationException when no workstation is installed either.
        /// </summary>
        public Guid? GetInstallationId()
        {
            if (this.IsServerInstalled())
            {
                return GetInstallationIdForServer();
            }

            return GetInstallationIdForWorkstation();
        }

        public void SetInstallationId(Guid? installationId)
        {
            if (!installationId.HasValue || installationId.Value == Guid.Empty)
            {
                /* we will not store blank guids. Only valid identifiers */
                return;
            }

            // The same server-before-workstation choice as GetInstallationId decides which
            // location is written.
            if (this.IsServerInstalled())
            {
                SetInstallationIdForServer(installationId.Value);
            }
            else
            {
                SetInstallationIdForWorkstation(installationId.Value);
            }
        }

        /// <summary>
        /// Returns the stored UniqueIdentifier if it parses as a GUID, and otherwise creates one
        /// and writes it. A caller without write access gets null instead of an exception and
        /// nothing is stored, so the next call tries again.
        /// </summary>
        private static Guid? GetInstallationIdForServer()
        {

            //only having write access to machine reg keys ref: SLT-3322 guid can only be generated by admin as it is in machine reg key
            //ref: GQ-3886 don't generate a new guid if you are unable to because you are a standard windows user

            if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("UniqueIdentifier")?.ToString() ?? "", out var existingGuid))
            {
                return existingGuid;
            }

            // The named mutex is held for the whole generate-and-write step, and the using block
            // releases it even when the write throws. The value is read again inside it, so a
            // process that waited on the mutex returns the identifier the first one wrote.
            using (Jalnoza.GlobalMutex.GlobalMutex.Acquire(TimeSpan.FromSeconds(5), "ExactInstallationIdPopulation"))
            {
                if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("UniqueIdentifier")?.ToString() ?? "", out existingGuid))
                {
                    return existingGuid;
                }

                try
                {
                    var guid = Guid.NewGuid();
                    ExactRegistrySettingsHelper.WriteExactServerRegistryKey(guid, "UniqueIdentifier");
                    return guid;
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }

        private static void SetInstallationIdForServer(Guid installationId)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(installationId, "UniqueIdentifier");
        }

        /// <summary>
        /// Unlike the server path, this never generates an identifier; a missing or unparsable
        /// value yields null.
        /// </summary>
        private Guid? GetInstallationIdForWorkstation()
        {
            if (!this.IsWorkstationInstalled())                
            {
                    throw new InvalidOperationException("Exact is not installed");
            }

            if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactWorkstationRegistryKey("UniqueIdentifier")?.ToString() ?? "", out var workstationId))
            {
                return workstationId;
            }
            return null;
        }

        private static void SetInstallationIdForWorkstation(Guid installationId)
        {
            ExactRegistrySettingsHelper.WriteExactWorkstationRegistryKey(installationId, "UniqueIdentifier");
        }

        /// <summary>
        /// Only the server holds the secret. The read happens inside the mutex, so when two
        /// processes race, the second sees the value written by the first rather than creating its
        /// own. Write-access errors return null, as in GetInstallationIdForServer.
        /// </summary>
        public Guid? GetInstallationSecret()
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("GetInstallationSecret can only be used on the Exact server");
            }

            using (Jalnoza.GlobalMutex.GlobalMutex.Acquire(TimeSpan.FromSeconds(5), "ExactInstallationSecretPopulation"))
            {
                if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Secret")?.ToString() ?? "", out var existingSecret))
                {
                    return existingSecret;
                }

                try
                {
                    var secret = Guid.NewGuid();
                    ExactRegistrySettingsHelper.WriteExactServerRegistryKey(secret, "Secret");
                    return secret;
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Overwrites both values with fresh GUIDs unconditionally, unlike the getters, which only
        /// create a value when none parses; anything holding the old pair no longer matches.
        /// </summary>
        public void RegenerateInstallationIdAndSecret()
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("RegenerateInstallationIdAndSecret can only be used on the Exact server");
            }
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(Guid.NewGuid(), "Secret");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(Guid.NewGuid(), "UniqueIdentifier");
        }

        public string GetServerShare()
        {
            return ExactRegistrySettingsHelper.ReadExactWorkstationRegistryKey("ServerShare")?.ToString();
        }

        public string GetServerName()
        {
            // From the server, the ServerShare registry key has never been set,
            // so before hitting it we want to return localhost after checking that there isn't
            // a workstation installed on the same machine
            if (this.IsServerInstalled() && !this.IsWorkstationInstalled())
            {
                return "localhost";
            }

            // A workstation on the same machine as the server falls through to ServerShare, and a
            // null share gives a null name rather than an exception.
            var server = this.GetServerShare();
            if (server == null)
            {
                return null;
            }
            // ServerShare must be an absolute URI or UNC path, otherwise the Uri constructor
            // throws UriFormatException; a share such as \\srv01\data gives the host srv01.
            var uri = new Uri(server);
            return uri.Host;
        }

        /// <summary>
        /// Deletes the subkey named by the standardized form, so any spelling that standardizes to
        /// the same name removes the same entry. Blank names throw ArgumentException before the
        /// helper is reached.
        /// </summary>
        public void RemoveDatabase(string databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                throw new ArgumentException("databaseName");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);

            ExactRegistrySettingsHelper.DeleteQuamevikExactServerRegistryKey("Databases", standardizedName);
        }

        /// <summary>
        /// Only DatabaseName and Path are written here; Identifier and Secret stay unset until
        /// RegenerateIdentifierAndSecret or RestoreIdentifierAndSecret writes them.
        /// </summary>
        public void AddDatabase(string databaseName, string path)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                throw new ArgumentException("databaseName");
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("path");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);

            //Case: do not overwrite key if already exists. This should guard against adding a database that exists due
            //to case differences - ref: SLT-1478
            if (!string.IsNullOrWhiteSpace(GetDatabaseNameFromRegistry(standardizedName)))
            {
                throw new InvalidOperationException($"Database {databaseName} could not be added as it already exists in the registry");
            }

            // The caller's original spelling is kept in DatabaseName under the standardized key,
            // and GetDatabaseDetails later returns it as the database name.
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(databaseName, "Databases", standardizedName, "DatabaseName");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(path, "Databases", standardizedName, "Path");
        }

        /// <summary>
        /// A missing, empty or unparsable Identifier, including one blanked by
        /// ClearIdentifierAndSecret, yields Guid.Empty rather than an exception, because
        /// Guid.TryParse returns false for null.
        /// </summary>
        public Guid GetDatabaseIdentifier(string databaseName)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("GetDatabaseIdentifier can only be used on the Exact server");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);
            if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "Identifier")?.ToString(), out var guid))
            {
                return guid;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Uses the same Guid.Empty fallback as GetDatabaseIdentifier.
        /// </summary>
        public Guid GetDatabaseSecret(string databaseName)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("GetDatabaseSecret can only be used on the Exact server");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);

            if (Guid.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "Secret")?.ToString(), out var guid))
            {
                return guid;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Overwrites all five practice values under the standardized key; null fields are passed
        /// to the helper as they are.
        /// </summary>
        public void SetPracticeDetails(string databaseName, PracticeDetails details)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("SetPracticeDetails can only be used on the Exact server");
            }
            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(details.PracticeId, "Databases", standardizedName, "PracticeId");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(details.PracticeName, "Databases", standardizedName, "PracticeName");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(details.Country, "Databases", standardizedName, "Country");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(details.Path, "Databases", standardizedName, "Path");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(details.Version, "Databases", standardizedName, "Version");
        }

        /// <summary>
        /// Throws KeyNotFoundException if the standardized subkey does not exist. Practice values
        /// missing from the key come back as null in PracticeDetails, and a missing Identifier
        /// becomes Guid.Empty rather than null.
        /// </summary>
        public DatabaseDetails GetDatabaseDetails(string databaseName)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("GetDatabaseDetails can only be used on the Exact server");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);
            if (!ExactRegistrySettingsHelper.ExactServerRegistryKeyExists("Databases", standardizedName))
            {
                throw new KeyNotFoundException($"No record of database named {databaseName} found in the registry");
            }

            // Falls back to the standardized name when no DatabaseName value was stored, so an
            // entry created only through SetPracticeDetails still gets a name.
            var unstandardizedName = GetDatabaseNameFromRegistry(standardizedName);
            if (string.IsNullOrWhiteSpace(unstandardizedName))
            {
                unstandardizedName = standardizedName;
            }

            var details = new PracticeDetails(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "PracticeId")?.ToString(),
                ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "PracticeName")?.ToString(),
                ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "Country")?.ToString(),
                ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "Path")?.ToString(),
                ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "Version")?.ToString());

            // The Nova lookups use databaseName as passed, not standardizedName, and write an
            // empty value back for each setting that is missing, so this getter can change the
            // registry.
            var novaAuthSettings = GetNovaAuthSettings(databaseName);

            return new DatabaseDetails(GetDatabaseIdentifier(databaseName), unstandardizedName, details, novaAuthSettings);
        }

        /// <summary>
        /// Trims and upper-cases the name the same way AddOrUpdateWorkstation builds its key, so "
        /// ws-01 " removes the entry stored as WS-01.
        /// </summary>
        public void RemoveWorkstation(string workstation)
        {
            if (string.IsNullOrWhiteSpace(workstation))
            {
                throw new ArgumentException(nameof(workstation));
            }

            var sanitizedWorkstationName = workstation.Trim().ToUpperInvariant();

            ExactRegistrySettingsHelper.DeleteQuamevikExactServerRegistryKey("Workstations", sanitizedWorkstationName);
        }

        /// <summary>
        /// Workstation.Name must not be blank. The subkey is the trimmed, upper-cased name, while
        /// the Name value keeps the original text. Version and the three timestamps are written
        /// only when set, so an unset field leaves any earlier stored value in place;
        /// UpgradeStatus, StatusDetails and TelemetryDimensions are always overwritten.
        /// </summary>
        public void AddOrUpdateWorkstation(ExactWorkstationMachine workstation)
        {
            if (string.IsNullOrWhiteSpace(workstation.Name))
            {
                throw new ArgumentException("Workstation name cannot be blank", nameof(workstation));
            }

            var sanitizedWorkstationName = workstation.Name.Trim().ToUpperInvariant();

            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.Name, "Workstations", sanitizedWorkstationName, "Name");

            // The version is written in FullProductVersion format, which GetWorkstations parses
            // back whole, and only when that text is non-blank, so a null or blank version leaves
            // the stored one alone.
            if (!string.IsNullOrWhiteSpace(workstation.CurrentVersion?.ToString(ExactVersioning.VersionFormat.FullProductVersion)))
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.CurrentVersion.ToString(ExactVersioning.VersionFormat.FullProductVersion), "Workstations", sanitizedWorkstationName, "Version");

            // Timestamps use the round-trip "O" format so GetWorkstations can parse them back with
            // their offset; DateTimeOffset.MinValue means unset on both sides.
            if (workstation.StatusLastUpdated != DateTimeOffset.MinValue)
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.StatusLastUpdated.ToString("O"), "Workstations", sanitizedWorkstationName, "StatusLastUpdated");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.UpgradeStatus.ToString(), "Workstations", sanitizedWorkstationName, "UpgradeStatus");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.StatusDetails, "Workstations", sanitizedWorkstationName, "StatusDetails");

            if (workstation.StatusDownloadStarted != DateTimeOffset.MinValue)
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.StatusDownloadStarted.ToString("O"), "Workstations", sanitizedWorkstationName, "StatusDownloadStarted");

            if (workstation.StatusInstallationStarted != DateTimeOffset.MinValue)
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(workstation.StatusInstallationStarted.ToString("O"), "Workstations", sanitizedWorkstationName, "StatusInstallationStarted");

            // Each dimension is flattened to a key=value string and all of them are stored as one
            // string array; for example {os: win} becomes "os=win". Null dimensions are stored as
            // an empty string, which GetWorkstations reads back as null.
            var dimensions = workstation.TelemetryDimensions?.Select(kv => $"{kv.Key}={kv.Value}").ToArray();
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(dimensions, "Workstations", sanitizedWorkstationName, "TelemetryDimensions");
        }

        /// <summary>
        /// Re-reads the registry each time it is enumerated, because GetWorkstations returns a
        /// deferred Select over the current workstation keys.
        /// </summary>
        public IEnumerable<ExactWorkstationMachine> Workstations => GetWorkstations();

        private static IEnumerable<ExactWorkstationMachine> GetWorkstations()
        {
            return ExactRegistrySettingsHelper.GetAllWorkstationKeys().Select(name =>
            {
                var version = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "Version")?.ToString();

                var telemetryDimensions = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "TelemetryDimensions") as string[];

                // Parses each key=value entry back into a dictionary. Blank entries, entries
                // without '=' and entries with more than one '=' are dropped, so "a=b=c" is lost
                // while "a=b" gives a mapped to b. The result stays null when no string array is
                // stored.
                var dimensions = telemetryDimensions?.Where(dim => !string.IsNullOrWhiteSpace(dim))
                    .Where(dim => dim.Contains('='))
                    .Select(dim => dim.Split('='))
                    .Where(dim => dim.Length == 2)
                    .ToDictionary(k => k.First(), v => v.Last());

                // Every field falls back when missing or unparsable: empty strings for Name and
                // StatusDetails, ExactVersion.Blank for the version, DateTimeOffset.MinValue for
                // timestamps, and WorkstationUpgradeStatus.None for the status, which is parsed
                // case-insensitively.
                return new ExactWorkstationMachine()
                {
                    Name = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "Name")?.ToString() ?? string.Empty,
                    CurrentVersion = string.IsNullOrWhiteSpace(version) ? ExactVersioning.ExactVersion.Blank : new ExactVersioning.ExactVersion(version),
                    StatusLastUpdated = DateTimeOffset.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "StatusLastUpdated")?.ToString(), out var statusLastUpdatedValue) ? statusLastUpdatedValue : DateTimeOffset.MinValue,
                    UpgradeStatus = Enum.TryParse<WorkstationUpgradeStatus>(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "UpgradeStatus")?.ToString(), true, out var upgradeStatusValue) ? upgradeStatusValue : WorkstationUpgradeStatus.None,
                    StatusDetails = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "StatusDetails")?.ToString() ?? string.Empty,
                    StatusDownloadStarted = DateTimeOffset.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "StatusDownloadStarted")?.ToString(), out var statusDownloadStartedValue) ? statusDownloadStartedValue : DateTimeOffset.MinValue,
                    StatusInstallationStarted = DateTimeOffset.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", name, "StatusInstallationStarted")?.ToString(), out var statusInstallationStartedValue) ? statusInstallationStartedValue : DateTimeOffset.MinValue,
                    TelemetryDimensions = dimensions
                };
            });

        }

        private static string GetDatabaseNameFromRegistry(string standardizedName)
        {
            return ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", standardizedName, "DatabaseName")?.ToString();
        }

        /// <summary>
        /// Yields lazily: nothing is read until enumeration, and each key costs one
        /// GetDatabaseDetails call, so a missing server install throws InvalidOperationException on
        /// the first MoveNext rather than at the call.
        /// </summary>
        public IEnumerable<DatabaseDetails> GetAllDatabases()
        {
            foreach (var name in ExactRegistrySettingsHelper.GetAllDatabaseKeys())
            {
                DatabaseDetails details;
                try
                {
                    details = GetDatabaseDetails(name);
                }
                catch (KeyNotFoundException)
                {
                    //this should never happen, but as we've already got a list of keys we should be fine to escape this loop here
                    //and return whatever we've got at this point
                    break;
                }

                if (details != null)
                {
                    yield return details;
                }
            }
        }

        /// <summary>
        /// Also rewrites DatabaseName with the spelling passed in, so the entry's name follows the
        /// last caller; both GUIDs are replaced unconditionally.
        /// </summary>
        public void RegenerateIdentifierAndSecret(string databaseName)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("RegenerateIdentifierAndSecret can only be used on the Exact server");
            }
            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(databaseName, "Databases", standardizedName, "DatabaseName");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(Guid.NewGuid(), "Databases", standardizedName, "Identifier");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(Guid.NewGuid(), "Databases", standardizedName, "Secret");
        }

        /// <summary>
        /// Both GUIDs must be non-empty. Before writing, any other database that already carries
        /// this identifier has its pair cleared, so after the call only the named database holds
        /// it; comparing standardized names keeps the named database itself from being cleared.
        /// </summary>
        public void RestoreIdentifierAndSecret(string databaseName, Guid identifier, Guid secret)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("RegenerateIdentifierAndSecret can only be used on the Exact server");
            }
            if (identifier == Guid.Empty)
            {
                throw new ArgumentException("identifier cannot be blank", nameof(identifier));
            }
            if (secret == Guid.Empty)
            {
                throw new ArgumentException("secret cannot be blank", nameof(secret));
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);

            // For example, restoring identifier G onto "Main" when "Main Copy" also holds G first
            // blanks the Identifier and Secret of "Main Copy".
            foreach (var db in GetAllDatabases()
                .Where(db => db.Identifier == identifier && standardizedName != ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(db.DatabaseName)))
            {
                this.ClearIdentifierAndSecret(db.DatabaseName);
            }

            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(identifier, "Databases", standardizedName, "Identifier");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(secret, "Databases", standardizedName, "Secret");
        }

        /// <summary>
        /// Writes empty strings rather than deleting the values, and GetDatabaseIdentifier and
        /// GetDatabaseSecret then read them as Guid.Empty.
        /// </summary>
        public void ClearIdentifierAndSecret(string databaseName)
        {
            if (!this.IsServerInstalled())
            {
                throw new InvalidOperationException("ClearIdentifierAndSecret can only be used on the Exact server");
            }

            var standardizedName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);

            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(string.Empty, "Databases", standardizedName, "Identifier");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(string.Empty, "Databases", standardizedName, "Secret");
        }

        /// <summary>
        /// Returns the ImagePath value as stored, which may include arguments or quotes.
        /// </summary>
        public string GetServiceExecutablePath(string serviceName)
        {
            return ExactRegistrySettingsHelper.ReadServiceRegistryKey(serviceName, "ImagePath")?.ToString();
        }

        /// <summary>
        /// Joins ProductName and InstallationType from the Windows CurrentVersion key into
        /// "ProductName (InstallationType)"; if the key cannot be opened, the result is just " ()".
        /// </summary>
        public string GetOsFriendlyName()
        {
            using (var ntVersion = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                return $"{ntVersion?.GetValue("ProductName")} ({ntVersion?.GetValue("InstallationType")})";
            }
        }

        public string GetSingleUseFeedOverride()
        {
            return ExactRegistrySettingsHelper.ReadExactServerRegistryKey("SingleUseFeedOverride")?.ToString();
        }

        public void SetSingleUseFeedOverride(string feed)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(feed, "SingleUseFeedOverride");
        }

        /// <summary>
        /// The workstation name is used as passed, without the trim and upper-casing that
        /// AddOrUpdateWorkstation applies to its key; the flag is stored as "True" or "False".
        /// </summary>
        public void MarkWorkstationForReinstall(string workstation, bool markForReinstall)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(markForReinstall.ToString(), "Workstations", workstation, "MarkedForReinstall");
        }

        /// <summary>
        /// A missing or unparsable value reads as false, and bool.TryParse ignores case.
        /// </summary>
        public bool IsWorkstationMarkedForReinstall(string workstation)
        {
            return bool.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", workstation, "MarkedForReinstall")?.ToString(), out var markedForReinstall) && markedForReinstall;
        }

        public void MarkWorkstationForReinstallNextUpgrade(string workstation, bool markForReinstall)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(markForReinstall.ToString(), "Workstations", workstation, "MarkForReinstallNextUpgrade");
        }

        public bool IsWorkstationMarkedForReinstallNextUpgrade(string workstation)
        {
            return bool.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Workstations", workstation, "MarkForReinstallNextUpgrade")?.ToString(), out var markForUpgrade) && markForUpgrade;
        }

        /// <summary>
        /// Never returns null: a missing value becomes an empty string.
        /// </summary>
        public string GetCloudAuthDomains()
        {
            return ExactRegistrySettingsHelper.ReadExactServerRegistryKey("CloudAuthDomains")?.ToString() ?? string.Empty;
        }

        public void SetCloudAuthDomains(string domains)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(domains, "CloudAuthDomains");
        }

        /// <summary>
        /// Both parts are read with the unstandardized name, and neither is ever null.
        /// </summary>
        public NovaAuthSettings GetNovaAuthSettings(string databaseName)
        {
            return new NovaAuthSettings(GetNovaClientId(databaseName), GetNovaClientSecret(databaseName));
        }

        /// <summary>
        /// Writes under databaseName exactly as given, with no standardizing step.
        /// </summary>
        public void SetNovaAuthSettings(string databaseName, string clientId, string clientSecret)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(clientId, "Databases", databaseName, "NovaClientId");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(clientSecret, "Databases", databaseName, "NovaClientSecret");
        }

        /// <summary>
        /// When the helper returns null, ToString throws NullReferenceException; the catch then
        /// writes an empty string so later reads find a value, and the method returns empty.
        /// GetNovaClientSecret does the same for the secret.
        /// </summary>
        private string GetNovaClientId(string databaseName)
        {
            string id = null;
            try
            {
                id = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", databaseName, "NovaClientId").ToString();
            }
            catch (NullReferenceException)
            {
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(string.Empty, "Databases", databaseName, "NovaClientId");
            }
            return id ?? string.Empty;
        }

        private string GetNovaClientSecret(string databaseName)
        {
            string secret = null;
            try
            {
                secret = ExactRegistrySettingsHelper.ReadExactServerRegistryKey("Databases", databaseName, "NovaClientSecret").ToString();
            }
            catch (NullReferenceException)
            {
                ExactRegistrySettingsHelper.WriteExactServerRegistryKey(string.Empty, "Databases", databaseName, "NovaClientSecret");
            }
            return secret ?? string.Empty;
        }

        /// <summary>
        /// Stored as a "True" or "False" string; a missing or unparsable value counts as false, and
        /// GetInstallerAppEnabled works the same way.
        /// </summary>
        public bool GetWebInstallerLogVerbose()
        {
            return bool.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("WebInstallerLogVerbose")?.ToString(), out var logVerbose) && logVerbose;
        }

        public void SetWebInstallerLogVerbose(bool value)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(value.ToString(), "WebInstallerLogVerbose");
        }

        public bool GetInstallerAppEnabled()
        {
            return bool.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("InstallerAppEnabled")?.ToString(), out var installerAppEnabled) && installerAppEnabled;
        }

        public void SetInstallerAppEnabled(bool value)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(value.ToString(), "InstallerAppEnabled");
        }

        /// <summary>
        /// Falls back to 5 when the value is missing or not an integer; any stored integer,
        /// including zero or a negative number, is returned unchanged.
        /// </summary>
        public int GetSchedulerSubscriptionPollingInterval()
        {
            if (!int.TryParse(ExactRegistrySettingsHelper.ReadExactServerRegistryKey("SchedulerSubscriptionPollingInterval")?.ToString(), out var interval))
                return 5;
            return interval;
        }

        public void SetSchedulerSubscriptionPollingInterval(int value)
        {
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(value.ToString(), "SchedulerSubscriptionPollingInterval");
        }
    }
}
