/*
 * Read-only holder for a Nova client id and secret. Callers use IsConfigured to see whether both
 * values are usable.
 */
namespace Jalnoza.RegistrySettings
{
    public sealed class NovaAuthSettings
    {
        public string ClientId { get; }
        public string ClientSecret { get; }

        public NovaAuthSettings(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        /// <summary>
        /// Both values must be non-blank. A whitespace-only secret makes this false even when the
        /// id is valid.
        /// </summary>
        public bool IsConfigured()
        {
            return !string.IsNullOrWhiteSpace(ClientId)
                && !string.IsNullOrWhiteSpace(ClientSecret);
        }
    }
}
