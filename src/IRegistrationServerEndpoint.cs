/*
 * Describes one discovered server by its id, address and web API settings.
 */
using System;
using System.Net;

namespace Evvovik.Discovery
{
    public interface IRegistrationServerEndpoint
    {
        Guid ServerId { get; }

        IPAddress Address { get; }

        DiscoveryWebApiSettings WebApiSettings { get; }
    }
}
