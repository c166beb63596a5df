/*
 * Data holder for one workstation: its name, installed version, upgrade status with detail text
 * and start and update timestamps, and a map of telemetry dimensions.
 */
using System;
using System.Collections.Generic;
using Jalnoza.ExactVersioning;

namespace Jalnoza.RegistrySettings
{
    public class ExactWorkstationMachine
    {
        public string Name { get; set; }
        public ExactVersion CurrentVersion { get; set; }

        public WorkstationUpgradeStatus UpgradeStatus { get; set; }
        public string StatusDetails { get; set; }
        public DateTimeOffset StatusLastUpdated { get; set; }
        public DateTimeOffset StatusDownloadStarted { get; set; }
        public DateTimeOffset StatusInstallationStarted { get; set; }

        public IDictionary<string, string> TelemetryDimensions { get; set; }
    }
}
