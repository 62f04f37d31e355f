/*
 * Hands the configuration that raised Changed to handlers so they can read its new values.
 */
using System;

namespace Evvovik.Discovery.Configuration
{
    public class DiscoveryConfigurationEventArgs : EventArgs
    {
        public DiscoveryConfigurationEventArgs(IDiscoveryConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IDiscoveryConfiguration Configuration { get; }
    }
}
