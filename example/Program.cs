/*
 * Shows the three parts as a caller uses them: parses a version, asks a feed for the package's
 * latest version and whether it is an update, and records this machine as a workstation with the
 * given version.
 * Usage: Example <feed folder or URL> <package id> <version>
 */
using System;
using System.Collections.Generic;
using Jalnoza.ChocolateyInterop;
using Jalnoza.ExactVersioning;
using Jalnoza.RegistrySettings;

namespace Jalnoza.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var version = new ExactVersion(args[2]);
            Console.WriteLine($"Version {version.ToString(VersionFormat.ForHumans)}, for Chocolatey {version.ToString(VersionFormat.Chocolatey)}");

            var chocolatey = new ChocolateyService();
            Console.WriteLine($"Latest {args[1]} in the feed: {chocolatey.GetLatestVersion(args[0], args[1]).Result}");
            Console.WriteLine($"Update available: {chocolatey.IsUpdateAvailable(args[0], args[1], version).Result}");

            var settings = new ExactRegistrySettings();
            settings.AddOrUpdateWorkstation(new ExactWorkstationMachine
            {
                Name = Environment.MachineName,
                CurrentVersion = version,
                UpgradeStatus = WorkstationUpgradeStatus.Idle,
                StatusLastUpdated = DateTimeOffset.Now,
                TelemetryDimensions = new Dictionary<string, string>(),
            });
            foreach (var workstation in settings.Workstations)
            {
                Console.WriteLine($"Workstation {workstation.Name}: {workstation.CurrentVersion.ToString(VersionFormat.FullProductVersion)}, {workstation.UpgradeStatus}");
            }
        }
    }
}
