/*
 * Tells discovery where messages go and how long a client waits for answers, and raises an event
 * when these change.
 */
using System;
using System.Net;

namespace Evvovik.Discovery.Configuration
{
    public interface IDiscoveryConfiguration
    {
        event EventHandler<DiscoveryConfigurationEventArgs> Changed;

        // The multicast group and its port.
        IPEndPoint Endpoint { get; }

        TimeSpan MinResponseWaitTime { get; }

        TimeSpan MaxResponseWaitTime { get; }
    }
}
