/*
 * Describes how to reach a server's web API: a current scheme and port plus a legacy port and
 * relative path. These settings travel inside discovery payloads.
 */
namespace Evvovik.Discovery
{
    public class DiscoveryWebApiSettings
    {
        public DiscoveryWebApiSettings(string scheme, int port, int legacyPort, string legacyRelativePath)
        {
            Scheme = scheme;
            Port = port;
            LegacyPort = legacyPort;
            LegacyRelativePath = legacyRelativePath;
        }

        public string Scheme { get; }

        public int Port { get; }

        public int LegacyPort { get; }

        public string LegacyRelativePath { get; }
    }
}
