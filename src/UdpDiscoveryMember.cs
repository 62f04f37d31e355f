/*
 * Sends and receives discovery messages as UTF-8 JSON datagrams, each holding a command name and a
 * payload. Two sockets each run their own receive loop, and both raise HandleRequest. The group
 * listener gets multicasts, while the sender gets replies sent straight back to its own port. On a
 * configuration change the group listener is disposed, which ends its loop, and the group is
 * joined afresh.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;

namespace Evvovik.Discovery
{
    // Shares the group's port with the other members on this host; reads the answers to what it sent too.
    public class UdpDiscoveryMember : IDiscoveryMember, IDisposable
    {
        /// <summary>
        /// Written into every outgoing payload; the receive path does not check the version of
        /// incoming messages.
        /// </summary>
        private const string Version = "2.0";

        private readonly ILogger _logger;
        private readonly IDiscoveryConfiguration _config;
        /// <summary>
        /// Port 0 lets the system pick a free port, and replies addressed to this datagram's source
        /// arrive here.
        /// </summary>
        private readonly UdpClient _sender = new UdpClient(0);
        /// <summary>
        /// Not readonly, because a configuration change replaces it.
        /// </summary>
        private UdpClient _groupListener;

        public UdpDiscoveryMember(ILogger logger, IDiscoveryConfiguration config)
        {
            _logger = logger;
            _config = config;
            JoinGroup();
            _config.Changed += OnConfigurationChanged;
            // The task is discarded: the loop runs until this socket is disposed and reports
            // nothing to the caller.
            _ = Receive(_sender);
        }

        public Guid DiscoveryMemberId { get; } = Guid.NewGuid();

        public event EventHandler<DiscoveryRequestEventArgs> HandleRequest;

        public Task MulticastMessage(Command command, DiscoveryWebApiSettings webApiSettings, string serviceName = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Null sender, receiver and endpoint mean the message comes from this member, is
            // addressed to no one in particular and goes to the group.
            return MulticastMessage(command, webApiSettings, null, null, null, serviceName, cancellationToken);
        }

        public async Task MulticastMessage(Command command, DiscoveryWebApiSettings webApiSettings, Guid? sender, Guid? receiver,
            IPEndPoint remoteEndPoint, string serviceName = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var payload = new DiscoveryPayload { Sender = sender ?? DiscoveryMemberId, Receiver = receiver, Version = Version, ServiceName = serviceName, WebApiSettings = webApiSettings };
            // Only the command name goes on the wire. The property names Command and Payload must
            // match what Receive reads back.
            var datagram = JsonSerializer.SerializeToUtf8Bytes(new { Command = command.Name, Payload = payload });
            // The group endpoint is read from the configuration on each send, so a changed
            // endpoint applies from the next message.
            await _sender.SendAsync(datagram, remoteEndPoint ?? _config.Endpoint, cancellationToken);
        }

        public void Dispose()
        {
            _config.Changed -= OnConfigurationChanged;
            _groupListener.Dispose();
            _sender.Dispose();
        }

        private void JoinGroup()
        {
            var endpoint = _config.Endpoint;
            // Address reuse is set before Bind, so several members on one host can bind the same
            // group port, as the tests do.
            _groupListener = new UdpClient { ExclusiveAddressUse = false };
            _groupListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _groupListener.Client.Bind(new IPEndPoint(IPAddress.Any, endpoint.Port));
            _groupListener.JoinMulticastGroup(endpoint.Address);
            _ = Receive(_groupListener);
        }

        private void OnConfigurationChanged(object sender, DiscoveryConfigurationEventArgs eventArgs)
        {
            // Disposing makes the old loop's pending receive fail with ObjectDisposedException,
            // which ends that loop before the new socket starts its own.
            _groupListener.Dispose();
            JoinGroup();
        }

        private async Task Receive(UdpClient client)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException or SocketException)
                {
                    return;
                }

                // Each datagram is handled on its own, so a bad one is logged and the loop goes
                // on. Exceptions thrown by HandleRequest subscribers are also caught here and
                // logged as warnings.
                try
                {
                    using (var document = JsonDocument.Parse(result.Buffer))
                    {
                        var message = document.RootElement;
                        // A missing property, a non-string name or an unknown command throws here.
                        // A datagram that is not JSON at all, such as the three bytes the tests
                        // send, already fails at Parse.
                        var command = Command.FromName(message.GetProperty("Command").GetString()) ?? throw new FormatException("Unknown command.");
                        var payload = message.GetProperty("Payload").Deserialize<DiscoveryPayload>();
                        // Subscribers run inline on this loop, so the next datagram waits until
                        // they return.
                        HandleRequest?.Invoke(this, new DiscoveryRequestEventArgs(command, payload, result.RemoteEndPoint));
                    }
                }
                catch (Exception e)
                {
                    _logger.LogWarning("Skipped a discovery datagram from {remoteEndPoint}: {error}", result.RemoteEndPoint, e.Message);
                }
            }
        }
    }
}
