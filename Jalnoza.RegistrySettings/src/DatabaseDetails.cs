/*
 * Carries one registered database's settings: the practice values it inherits from
 * PracticeDetails, plus the database's own name, its standardized registry form, an optional
 * identifier and its NovaAuthSettings. All of them are fixed at construction, and the standardized
 * name is derived once from databaseName.
 */
using System;

namespace Jalnoza.RegistrySettings
{
    public class DatabaseDetails: PracticeDetails
    {
        public DatabaseDetails(Guid? databaseIdentifier, string databaseName, PracticeDetails details, NovaAuthSettings novaAuthSettings) 
            : base(details.PracticeId, details.PracticeName, details.Country, details.Path, details.Version)
        {
            DatabaseName = databaseName;
            StandardisedDatabaseName = ExactRegistrySettingsHelper.StandardizeDatabaseNameForRegistry(databaseName);
            Identifier = databaseIdentifier;

            NovaAuthSettings = novaAuthSettings;
        }

        public string DatabaseName { get; }
        public string StandardisedDatabaseName { get; }
        public Guid? Identifier { get; }

        public NovaAuthSettings NovaAuthSettings { get; }
    }
}
