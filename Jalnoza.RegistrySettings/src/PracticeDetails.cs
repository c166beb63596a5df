/*
 * Read-only record of a practice's id, name, country, path and version, passed to
 * SetPracticeDetails. The constructor sets every value once and does not reject nulls.
 */
namespace Jalnoza.RegistrySettings
{
    public class PracticeDetails
    {
        public string PracticeId { get; }
        public string PracticeName { get; }
        public string Country { get; }
        public string Path { get; }
        public string Version { get; }
        public PracticeDetails(string practiceId, string practiceName, string country, string path, string version)
        {
            PracticeId = practiceId;
            PracticeName = practiceName;
            Country = country;
            Path = path;
            Version = version;
        }
    }
}
