using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Evvovik.Discovery
{
    public interface IDiscoveryMember
    {
        Guid DiscoveryMemberId { get; }

        event EventHandler<DiscoveryRequestEventArgs> HandleRequest;

        Task MulticastMessage(Command command, DiscoveryWebApiSettings webApiSettings, [CanBeNull] string serviceName = null,
            CancellationToken cancellationToken = default(CancellationToken));

        // A null sender stands for this member. Without a remote endpoint the message goes to the group.
        Task MulticastMessage(Command command, DiscoveryWebApiSettings webApiSettings, Guid? sender, Guid? receiver,
            [CanBeNull] IPEndPoint remoteEndPoint, [CanBeNull] string serviceName = null,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
