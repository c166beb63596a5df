/*
 * Tests ExactRegistrySettings on a registry emptied before every test by deleting the HKLM
 * SOFTWARE and SYSTEM trees and the HKCU SOFTWARE tree. Test parallelization is turned off because
 * all tests share that one registry. Server and workstation install roots decide install state,
 * and many server-only calls throw InvalidOperationException without a server root. The tests
 * cover install roots, country and server location, and the version read from dent.dll. They also
 * cover installation and database identities, databases matched by standardized name, and
 * workstation records with fallbacks for missing values. The last tests read machine facts and
 * installer switches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnoza.ExactVersioning;
using Jalnoza.RegistrySettings;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnoza.Tests
{
    /// <summary>
    /// Runs on Mono's file-backed registry, which registry.runsettings moves beside the test
    /// assembly; each test starts with both hives emptied.
    /// </summary>
    public class RegistrySettingsTests
    {
        /// <summary>
        /// A fresh settings object per test; all state lives in the registry, which the constructor
        /// below wipes.
        /// </summary>
        private readonly ExactRegistrySettings _settings = new ExactRegistrySettings();

        public RegistrySettingsTests()
        {
            // Passing false lets the delete succeed quietly when the key is absent, as on the
            // first run.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE", false);
        }

        /// <summary>
        /// Setting a server install root is what marks the server as installed for the server-only
        /// calls.
        /// </summary>
        private void InstallServer() => _settings.SetServerInstallRoot(@"C:\Exact");

        [Fact]
        public void InstallStateAndPaths()
        {
            // In an empty registry neither install is present.
            Assert.False(_settings.IsServerInstalled());
            Assert.False(_settings.IsWorkstationInstalled());

            _settings.SetServerInstallRoot(@"C:\Exact\Server");
            _settings.SetWorkstationInstallRoot(@"C:\Exact\Workstation");
            _settings.SetInstallCountry("NZ");

            Assert.True(_settings.IsServerInstalled());
            Assert.True(_settings.IsWorkstationInstalled());
            Assert.Equal(@"C:\Exact\Server", _settings.GetServerInstallRoot());
            Assert.Equal(@"C:\Exact\Workstation", _settings.GetWorkstationInstallRoot());
            Assert.Equal("NZ", _settings.GetInstallCountry());
        }

        [Fact]
        public void ServerCountryWinsOverWorkstationCountry()
        {
            // A workstation country is used only until a server country exists; the server value
            // then wins.
            ExactRegistrySettingsHelper.WriteExactWorkstationRegistryKey("AU", "CountryVersion");
            Assert.Equal("AU", _settings.GetInstallCountry());

            ExactRegistrySettingsHelper.WriteExactServerRegistryKey("NZ", "CountryVersion");
            Assert.Equal("NZ", _settings.GetInstallCountry());
        }

        [Fact]
        public void ServerLocation()
        {
            InstallServer();
            // On the server itself, the server name is localhost.
            Assert.Equal("localhost", _settings.GetServerName());

            _settings.SetWorkstationInstallRoot(@"C:\Exact\Workstation");
            // Once a workstation root is also set and no share is recorded, the name becomes null,
            // so the workstation install takes precedence.
            Assert.Null(_settings.GetServerName());

            ExactRegistrySettingsHelper.WriteExactWorkstationRegistryKey(@"\\srv01\data", "ServerShare");
            Assert.Equal(@"\\srv01\data", _settings.GetServerShare());
            // The server name is the host part of the UNC share, here srv01.
            Assert.Equal("srv01", _settings.GetServerName());
        }

        [Fact]
        public void InstalledVersionComesFromDentDll()
        {
            // The build copies the stand-in dent.dll (stubs/Dent) beside the test assembly.
            var withDent = AppDomain.CurrentDomain.BaseDirectory;
            // An empty temp folder with no dent.dll in it.
            var withoutDent = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

            _settings.SetServerInstallRoot(withDent);
            Assert.Equal("1.12.3.0.45", _settings.GetExactVersion().ToString(VersionFormat.FullProductVersion));

            _settings.SetServerInstallRoot(withoutDent);
            // With the server root pointing at a folder without dent.dll, reading the version
            // throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => _settings.GetExactVersion());

            _settings.SetWorkstationInstallRoot(withDent);
            // The server root still lacks dent.dll, yet this succeeds, so a workstation root takes
            // precedence when both are set.
            Assert.Equal("1.12.3.0.45", _settings.GetExactVersion().ToString(VersionFormat.FullProductVersion));
            Directory.Delete(withoutDent);
        }

        [Fact]
        public void SourceDirectoriesComeFromTheToolboxKey()
        {
            // Without the toolbox key, both directories are null.
            Assert.Null(_settings.GetSourceStagingDirectory());
            Assert.Null(_settings.GetSourceRepositoryDirectory());

            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The staging folder sits three levels below root (root/b/c/d), and the repository
            // directory is expected to be root.
            var staging = Directory.CreateDirectory(Path.Combine(root, "b", "c", "d")).FullName;
            using (var key = Registry.CurrentUser.CreateSubKey(ExactRegistrySettingsHelper.BaseMagicToolboxRegistryKey))
            {
                key.SetValue("WorkstationDirectoryOverride", staging);
            }

            Assert.Equal(staging, _settings.GetSourceStagingDirectory());
            Assert.Equal(root, _settings.GetSourceRepositoryDirectory());

            Directory.Delete(root, true);
            // After the folders are deleted the repository is null, so its existence is checked.
            Assert.Null(_settings.GetSourceRepositoryDirectory());
        }

        [Fact]
        public void InstallationIdentity()
        {
            InstallServer();
            // On a server, the first read creates the installation id and secret, and later reads
            // return the same values.
            var id = _settings.GetInstallationId();
            var secret = _settings.GetInstallationSecret();

            Assert.NotNull(id);
            Assert.Equal(id, _settings.GetInstallationId());
            Assert.Equal(secret, _settings.GetInstallationSecret());

            var chosen = Guid.NewGuid();
            _settings.SetInstallationId(chosen);
            // Guid.Empty is ignored, so the chosen id stays in place.
            _settings.SetInstallationId(Guid.Empty);
            Assert.Equal(chosen, _settings.GetInstallationId());

            // Regenerating replaces both the id and the secret.
            _settings.RegenerateInstallationIdAndSecret();
            Assert.NotEqual(chosen, _settings.GetInstallationId());
            Assert.NotEqual(secret, _settings.GetInstallationSecret());
        }

        [Fact]
        public async System.Threading.Tasks.Task InstallationIdWrittenWhileWaitingForTheMutexIsKept()
        {
            InstallServer();
            var chosen = Guid.NewGuid();
            System.Threading.Tasks.Task<Guid?> waiting;
            // Holds the same named mutex that GetInstallationId waits on, so the task started
            // below blocks inside the call. The id written meanwhile must be returned after
            // release rather than replaced by a new one. The 500 ms sleep only gives the task time
            // to reach the wait, and the 5 s timeout bounds the test.
            using (Jalnoza.GlobalMutex.GlobalMutex.Acquire(TimeSpan.FromSeconds(5), "ExactInstallationIdPopulation"))
            {
                waiting = System.Threading.Tasks.Task.Run(() => _settings.GetInstallationId());
                System.Threading.Thread.Sleep(500);
                _settings.SetInstallationId(chosen);
            }

            Assert.Equal(chosen, await waiting);
            Assert.Equal(chosen, _settings.GetInstallationId());
        }

        [Fact]
        public void WorkstationInstallationIdIsReadButNeverCreated()
        {
            // With neither install present, the call refuses. A workstation reads the id but never
            // creates one, giving null until an id is set.
            Assert.Throws<InvalidOperationException>(() => _settings.GetInstallationId());

            _settings.SetWorkstationInstallRoot(@"C:\Exact\Workstation");
            Assert.Null(_settings.GetInstallationId());

            var id = Guid.NewGuid();
            _settings.SetInstallationId(id);
            Assert.Equal(id, _settings.GetInstallationId());
        }

        [Fact]
        public void ServerOnlyCallsRefuseWithoutServer()
        {
            var id = Guid.NewGuid();
            // No install root is set in this test, so every one of these server-only calls must
            // throw InvalidOperationException.
            var calls = new Action[]
            {
                () => _settings.GetInstallationSecret(),
                () => _settings.RegenerateInstallationIdAndSecret(),
                () => _settings.GetDatabaseIdentifier("Main"),
                () => _settings.GetDatabaseSecret("Main"),
                () => _settings.RegenerateIdentifierAndSecret("Main"),
                () => _settings.RestoreIdentifierAndSecret("Main", id, id),
                () => _settings.ClearIdentifierAndSecret("Main"),
                () => _settings.SetPracticeDetails("Main", new PracticeDetails("1", "P", "NZ", @"C:\db", "1.0")),
                () => _settings.GetDatabaseDetails("Main"),
            };

            foreach (var call in calls)
            {
                Assert.Throws<InvalidOperationException>(call);
            }
        }

        [Fact]
        public void Databases()
        {
            InstallServer();
            // Names are matched in standardized form: upper case, apostrophe turned into a space,
            // trimmed, so "smith s dental" finds "Smith's Dental".
            _settings.AddDatabase("Smith's Dental", @"C:\db\smith");
            _settings.AddDatabase("Jones", @"C:\db\jones");
            _settings.SetPracticeDetails("smith s dental", new PracticeDetails("42", "Smith Dental", "NZ", @"C:\db\smith2", "1.12"));

            Assert.Equal(new[] { "Jones", "Smith's Dental" }, _settings.GetAllDatabases().Select(d => d.DatabaseName).OrderBy(n => n));
            var details = _settings.GetDatabaseDetails("Smith S Dental");
            // Details keep the name as added, next to its standardized form.
            Assert.Equal("Smith's Dental", details.DatabaseName);
            Assert.Equal("SMITH S DENTAL", details.StandardisedDatabaseName);
            Assert.Equal(new[] { "42", "Smith Dental", "NZ", @"C:\db\smith2", "1.12" },
                new[] { details.PracticeId, details.PracticeName, details.Country, details.Path, details.Version });
            // No identifier has been generated yet, so it reads as Guid.Empty.
            Assert.Equal(Guid.Empty, details.Identifier);
            Assert.True(new DatabaseNameComparer().Equals("Smith's Dental.", "SMITH S DENTAL"));

            _settings.RemoveDatabase("smith's dental");
            // After removal under any matching spelling, a lookup throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => _settings.GetDatabaseDetails("Smith's Dental"));
            Assert.Equal(new[] { "Jones" }, _settings.GetAllDatabases().Select(d => d.DatabaseName));
        }

        [Fact]
        public void AddDatabaseRefusesBlanksAndNamesThatStandardizeAlike()
        {
            // No server root is set here, so AddDatabase works without a server install.
            _settings.AddDatabase("Smith's Dental", @"C:\db\smith");

            // "SMITH S DENTAL." standardizes like the existing name, so it counts as a duplicate.
            // A blank name, an empty path or a null name are argument errors.
            Assert.Throws<InvalidOperationException>(() => _settings.AddDatabase("SMITH S DENTAL.", @"C:\db\other"));
            Assert.Throws<ArgumentException>(() => _settings.AddDatabase(" ", @"C:\db\other"));
            Assert.Throws<ArgumentException>(() => _settings.AddDatabase("Other", ""));
            Assert.Throws<ArgumentException>(() => _settings.RemoveDatabase(null));
        }

        [Fact]
        public void DatabaseNameComparerOrdersByStandardizedName()
        {
            var comparer = new DatabaseNameComparer();

            // Ordering uses standardized names, so case does not decide: alpha comes before Beta.
            Assert.True(comparer.Compare("alpha", "Beta") < 0);
            Assert.Equal(0, comparer.Compare(" smith's ", "SMITH S"));
            Assert.Equal(comparer.GetHashCode("smith's"), comparer.GetHashCode("SMITH S"));
            // A null name hashes to 0 instead of throwing.
            Assert.Equal(0, comparer.GetHashCode(null));
        }

        [Fact]
        public void DatabaseIdentifierAndSecret()
        {
            InstallServer();
            _settings.AddDatabase("Main", @"C:\db\main");

            _settings.RegenerateIdentifierAndSecret("Main");
            Assert.NotEqual(Guid.Empty, _settings.GetDatabaseIdentifier("Main"));
            Assert.NotEqual(Guid.Empty, _settings.GetDatabaseSecret("Main"));

            Guid identifier = Guid.NewGuid(), secret = Guid.NewGuid();
            // The name is matched in standardized form, so "main" restores onto "Main".
            _settings.RestoreIdentifierAndSecret("main", identifier, secret);
            Assert.Equal(identifier, _settings.GetDatabaseIdentifier("Main"));
            Assert.Equal(secret, _settings.GetDatabaseSecret("Main"));
            Assert.Equal(identifier, _settings.GetDatabaseDetails("Main").Identifier);

            // Clearing sets both values back to Guid.Empty.
            _settings.ClearIdentifierAndSecret("Main");
            Assert.Equal(Guid.Empty, _settings.GetDatabaseIdentifier("Main"));
            Assert.Equal(Guid.Empty, _settings.GetDatabaseSecret("Main"));
        }

        [Fact]
        public void RestoreTakesTheIdentifierFromAnotherDatabaseAndRefusesBlanks()
        {
            InstallServer();
            _settings.AddDatabase("Main", @"C:\db\main");
            _settings.AddDatabase("Main Copy", @"C:\db\copy");
            Guid identifier = Guid.NewGuid(), secret = Guid.NewGuid();
            // "Main Copy" holds the pair first.
            _settings.RestoreIdentifierAndSecret("Main Copy", identifier, secret);

            // Restoring the same identifier onto Main moves it: the copy's identifier and secret
            // are cleared.
            _settings.RestoreIdentifierAndSecret("Main", identifier, secret);

            Assert.Equal(identifier, _settings.GetDatabaseIdentifier("Main"));
            Assert.Equal(Guid.Empty, _settings.GetDatabaseIdentifier("Main Copy"));
            Assert.Equal(Guid.Empty, _settings.GetDatabaseSecret("Main Copy"));
            // An empty identifier or an empty secret is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => _settings.RestoreIdentifierAndSecret("Main", Guid.Empty, secret));
            Assert.Throws<ArgumentException>(() => _settings.RestoreIdentifierAndSecret("Main", identifier, Guid.Empty));
        }

        [Fact]
        public void Workstations()
        {
            InstallServer();
            // DateTimeOffset equality compares instants, so the asserts below check the moment,
            // not the +13:00 offset.
            var updated = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.FromHours(13));
            _settings.AddOrUpdateWorkstation(new ExactWorkstationMachine
            {
                Name = " ws-01 ",
                CurrentVersion = new ExactVersion("1.12.3.0.45"),
                UpgradeStatus = WorkstationUpgradeStatus.Downloading,
                StatusDetails = "50%",
                StatusLastUpdated = updated,
                StatusDownloadStarted = updated.AddMinutes(-5),
                StatusInstallationStarted = updated.AddMinutes(-1),
                TelemetryDimensions = new Dictionary<string, string> { ["os"] = "win", ["cpu"] = "x64" },
            });

            var workstation = Assert.Single(_settings.Workstations);
            // The name is stored exactly as given, surrounding spaces included.
            Assert.Equal(" ws-01 ", workstation.Name);
            Assert.Equal("1.12.3.0.45", workstation.CurrentVersion.ToString(VersionFormat.FullProductVersion));
            Assert.Equal(WorkstationUpgradeStatus.Downloading, workstation.UpgradeStatus);
            Assert.Equal("50%", workstation.StatusDetails);
            Assert.Equal(updated, workstation.StatusLastUpdated);
            Assert.Equal(updated.AddMinutes(-5), workstation.StatusDownloadStarted);
            Assert.Equal(updated.AddMinutes(-1), workstation.StatusInstallationStarted);
            Assert.Equal(new Dictionary<string, string> { ["os"] = "win", ["cpu"] = "x64" }, workstation.TelemetryDimensions);

            // Lookup by "WS-01" finds " ws-01 ", so names are matched ignoring case and the
            // surrounding spaces. The two reinstall flags are set and cleared independently.
            _settings.MarkWorkstationForReinstall("WS-01", true);
            Assert.True(_settings.IsWorkstationMarkedForReinstall("WS-01"));
            Assert.False(_settings.IsWorkstationMarkedForReinstallNextUpgrade("WS-01"));
            _settings.MarkWorkstationForReinstallNextUpgrade("WS-01", true);
            _settings.MarkWorkstationForReinstall("WS-01", false);
            Assert.False(_settings.IsWorkstationMarkedForReinstall("WS-01"));
            Assert.True(_settings.IsWorkstationMarkedForReinstallNextUpgrade("WS-01"));

            // A lower-case spelling also removes the record.
            _settings.RemoveWorkstation("ws-01");
            Assert.Empty(_settings.Workstations);
        }

        [Fact]
        public void WorkstationUpdateKeepsUnsetFieldsAndMissingValuesFallBack()
        {
            // A four-part version has no patch, so it reads back as 1.12.1.0.45, with patch 1
            // filled in.
            _settings.AddOrUpdateWorkstation(new ExactWorkstationMachine
            {
                Name = "WS-01",
                CurrentVersion = new ExactVersion("1.12.0.45"),
                StatusLastUpdated = DateTimeOffset.UtcNow,
                TelemetryDimensions = new Dictionary<string, string>(),
            });
            // An update carrying only a name and a status keeps the stored version and
            // last-updated time.
            _settings.AddOrUpdateWorkstation(new ExactWorkstationMachine { Name = "ws-01", UpgradeStatus = WorkstationUpgradeStatus.Failed, TelemetryDimensions = new Dictionary<string, string>() });
            // WS-02 is written directly with only a name, and its telemetry is raw "key=value"
            // strings.
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey("WS-02", "Workstations", "WS-02", "Name");
            ExactRegistrySettingsHelper.WriteExactServerRegistryKey(new[] { "a=b", "a=b=c", "plain" }, "Workstations", "WS-02", "TelemetryDimensions");

            // Sorting by upper-case name puts WS-01 first and WS-02 second.
            var workstations = _settings.Workstations.OrderBy(w => w.Name.ToUpperInvariant()).ToList();

            Assert.Equal("1.12.1.0.45", workstations[0].CurrentVersion.ToString(VersionFormat.FullProductVersion));
            Assert.Equal(WorkstationUpgradeStatus.Failed, workstations[0].UpgradeStatus);
            Assert.NotEqual(DateTimeOffset.MinValue, workstations[0].StatusLastUpdated);
            // Missing values fall back: status None, a blank version, MinValue for the time, and
            // an empty string for details.
            Assert.Equal(WorkstationUpgradeStatus.None, workstations[1].UpgradeStatus);
            Assert.True(workstations[1].CurrentVersion.IsBlank());
            Assert.Equal(DateTimeOffset.MinValue, workstations[1].StatusLastUpdated);
            Assert.Equal(string.Empty, workstations[1].StatusDetails);
            // Only "a=b" survives; "a=b=c" and "plain" are dropped rather than split differently.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "b" }, workstations[1].TelemetryDimensions);
            // A blank name is refused.
            Assert.Throws<ArgumentException>(() => _settings.AddOrUpdateWorkstation(new ExactWorkstationMachine { Name = " " }));

            ExactRegistrySettingsHelper.WriteExactServerRegistryKey("WS-03", "Workstations", "WS-03", "Name");
            _settings.AddOrUpdateWorkstation(_settings.Workstations.Single(w => w.Name == "WS-03"));
            // WS-03 has no stored telemetry, so it reads as null, and writing the record back
            // keeps it null.
            Assert.Null(_settings.Workstations.Single(w => w.Name == "WS-03").TelemetryDimensions);
        }

        [Fact]
        public void MachineFacts()
        {
            // With no ProductName or InstallationType, the result is two empty strings in the
            // "name (type)" pattern.
            Assert.Equal(" ()", _settings.GetOsFriendlyName());
            // A service with no key gives null.
            Assert.Null(_settings.GetServiceExecutablePath("ExactService"));

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("InstallationType", "Client");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(ExactRegistrySettingsHelper.ServicesBaseKey + "ExactService"))
            {
                key.SetValue("ImagePath", "\"C:\\Exact\\service.exe\" -run");
            }

            Assert.Equal("Windows 10 Pro (Client)", _settings.GetOsFriendlyName());
            // ImagePath comes back exactly as stored, quotes and arguments included.
            Assert.Equal("\"C:\\Exact\\service.exe\" -run", _settings.GetServiceExecutablePath("ExactService"));
        }

        [Fact]
        public void NovaAuthentication()
        {
            // Unset settings give an empty client id rather than null and count as not configured.
            var unset = _settings.GetNovaAuthSettings("Main");
            Assert.Equal(string.Empty, unset.ClientId);
            Assert.False(unset.IsConfigured());

            _settings.SetNovaAuthSettings("Main", "client", " ");
            // A whitespace-only secret still counts as not configured.
            Assert.False(_settings.GetNovaAuthSettings("Main").IsConfigured());

            _settings.SetNovaAuthSettings("Main", "client", "secret");
            var settings = _settings.GetNovaAuthSettings("Main");
            Assert.Equal("client", settings.ClientId);
            Assert.Equal("secret", settings.ClientSecret);
            Assert.True(settings.IsConfigured());
        }

        [Fact]
        public void InstallerSwitches()
        {
            // Defaults when nothing is stored: no feed override, no domains, both switches off,
            // and a polling interval of 5.
            Assert.Null(_settings.GetSingleUseFeedOverride());
            Assert.Equal(string.Empty, _settings.GetCloudAuthDomains());
            Assert.False(_settings.GetWebInstallerLogVerbose());
            Assert.False(_settings.GetInstallerAppEnabled());
            Assert.Equal(5, _settings.GetSchedulerSubscriptionPollingInterval());

            _settings.SetSingleUseFeedOverride("https://feed.example/nuget");
            _settings.SetCloudAuthDomains("a.example;b.example");
            _settings.SetWebInstallerLogVerbose(true);
            _settings.SetInstallerAppEnabled(true);
            _settings.SetSchedulerSubscriptionPollingInterval(0);

            Assert.Equal("https://feed.example/nuget", _settings.GetSingleUseFeedOverride());
            Assert.Equal("a.example;b.example", _settings.GetCloudAuthDomains());
            Assert.True(_settings.GetWebInstallerLogVerbose());
            Assert.True(_settings.GetInstallerAppEnabled());
            // A stored 0 reads back as 0, not as the default 5.
            Assert.Equal(0, _settings.GetSchedulerSubscriptionPollingInterval());
        }
    }
}
