/*
 * Holds the body of a discovery datagram, with Receiver left null for messages meant for the whole
 * group.
 */
using System;

namespace Evvovik.Discovery
{
    public class DiscoveryPayload
    {
        public Guid Sender { get; set; }

        public Guid? Receiver { get; set; }

        public string Version { get; set; }

        public string ServiceName { get; set; }

        public DiscoveryWebApiSettings WebApiSettings { get; set; }
    }
}
