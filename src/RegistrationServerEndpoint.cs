/*
 * Immutable record of a server found in a discovery round. It is built from the reply's sender id,
 * the datagram's source address and the settings in the payload.
 */
using System;
using System.Net;

namespace Evvovik.Discovery
{
    public class RegistrationServerEndpoint : IRegistrationServerEndpoint
    {
        public RegistrationServerEndpoint(Guid serverId, IPAddress address, DiscoveryWebApiSettings webApiSettings)
        {
            ServerId = serverId;
            Address = address;
            WebApiSettings = webApiSettings;
        }

        public Guid ServerId { get; }

        public IPAddress Address { get; }

        public DiscoveryWebApiSettings WebApiSettings { get; }
    }
}
