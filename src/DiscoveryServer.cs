/*
 * Runs the server side of a discovery protocol on top of a member that multicasts messages to a
 * group. On construction it subscribes to the member's request event and starts a one-minute
 * periodic task that announces the server is up. Requests from other members are answered with
 * this server's web API settings, switched to a legacy form for older senders. Non-request
 * messages go to the base class's collection. Public methods announce services going up or down
 * and look for other servers, and Dispose undoes the setup and announces shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;
using Evvovik.Threading;

namespace Evvovik.Discovery
{
    public class DiscoveryServer : DiscoveryClientBase, IDisposable
    {
        /// <summary>
        /// Settings sent in every outgoing message; they also supply the legacy port and path used
        /// for older senders.
        /// </summary>
        private readonly DiscoveryWebApiSettings _webApiSettings;
        /// <summary>
        /// Announces ServerUp once a minute from construction until Dispose stops it.
        /// </summary>
        private readonly IPeriodicTask _periodicTask;

        public DiscoveryServer(ILogger logger,
            IDiscoveryMember discoveryMember,
            IDiscoveryConfiguration config,
            IThreadingUtility threadingUtility,
            IPeriodicTaskFactory periodicTaskFactory,
            DiscoveryWebApiSettings webApiSettings)
            : base(logger, discoveryMember, config, threadingUtility, discoveryMember.DiscoveryMemberId)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (discoveryMember == null)
                throw new ArgumentNullException(nameof(discoveryMember));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (threadingUtility == null)
                throw new ArgumentNullException(nameof(threadingUtility));

            if (periodicTaskFactory == null)
                throw new ArgumentNullException(nameof(periodicTaskFactory));

            if (webApiSettings == null)
                throw new ArgumentNullException(nameof(webApiSettings));

            _webApiSettings = webApiSettings;

            // Registers for incoming messages; Dispose removes this handler from the same member.
            discoveryMember.HandleRequest += HandleRequest;

            _periodicTask = periodicTaskFactory.Create(
                TimeSpan.FromMinutes(1),
                token =>
                {
                    // Blocks the periodic callback until the multicast completes, so each tick
                    // finishes sending before it returns.
                    SendServerUpNotification(token).Wait();
                });

            _periodicTask.Start();
        }

        public async Task SendServiceUpNotification([CanBeNull] string serviceName, CancellationToken cancellationToken = default(CancellationToken))
        {
            await DiscoveryMember.MulticastMessage(Command.ServiceUp,
                _webApiSettings,
                serviceName,
                cancellationToken);
        }

        public async Task SendServiceDownNotification([CanBeNull] string serviceName, CancellationToken cancellationToken = default(CancellationToken))
        {
            await DiscoveryMember.MulticastMessage(Command.ServiceDown,
                _webApiSettings,
                serviceName,
                cancellationToken);
        }

        /// <summary>
        /// Passes null for every optional argument except the token; the periodic task calls this
        /// every minute.
        /// </summary>
        internal async Task SendServerUpNotification(CancellationToken cancellationToken)
        {
            await DiscoveryMember.MulticastMessage(Command.ServerUp, _webApiSettings, null, null, null, null, cancellationToken);
        }

        private void HandleRequest(object sender, [NotNull] DiscoveryRequestEventArgs eventArgs)
        {
            // Drops messages whose sender is this member, so the server never answers or collects
            // its own traffic.
            if (eventArgs.Payload.Sender == DiscoveryMember.DiscoveryMemberId)
                return;

            if (eventArgs.Command.IsRequestCommand)
            {
                // Senders whose version is missing, unparsable or not major 2 get plain http on
                // the legacy port and path. For example, version "1.5" yields the legacy settings
                // and "2.0" the configured ones.
                DiscoveryWebApiSettings webApiSettings = ComesFromLegacyApi(eventArgs.Payload.Version)
                    ? new DiscoveryWebApiSettings("http", _webApiSettings.LegacyPort, _webApiSettings.LegacyPort, _webApiSettings.LegacyRelativePath)
                    : _webApiSettings;

                if (eventArgs.Command == Command.DiscoverServer)
                {
                    // Replies with the matching response command, naming this server and
                    // addressing the requester's id and remote endpoint; the send is started
                    // without awaiting, so the handler returns at once.
                    DiscoveryMember.MulticastMessage(
                        eventArgs.Command.ResponseCommand,
                        webApiSettings,
                        DiscoveryMemberId,
                        eventArgs.Payload.Sender,
                        eventArgs.RemoteEndPoint);

                    // Marks the request as handled; request commands other than the two matched
                    // here are left unmarked.
                    eventArgs.SetRequestHandled();
                }
                else if (eventArgs.Command == Command.DiscoverAnotherServer)
                {
                    DiscoveryMember.MulticastMessage(
                        eventArgs.Command.ResponseCommand,
                        webApiSettings,
                        DiscoveryMemberId,
                        eventArgs.Payload.Sender,
                        eventArgs.RemoteEndPoint);

                    eventArgs.SetRequestHandled();
                }
            }
            else
            {
                // Non-request commands, which include responses to this member's own requests, are
                // handed to the base class.
                CollectResponses(eventArgs);
            }
        }

        /// <summary>
        /// Treats a version as legacy when it is blank, fails to parse or has a major part other
        /// than 2; e.g. "2.3" returns false, while "3.0" and "abc" return true.
        /// </summary>
        private bool ComesFromLegacyApi([CanBeNull] string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return true;

            try
            {
                if (Version.TryParse(version, out var parsedVersion))
                    return parsedVersion.Major != 2;

                return true;
            }
            catch (Exception e)
            {
                // Any exception while parsing is logged at debug level, and the sender is treated
                // as legacy.
                Logger.LogDebug(0, e, "Error during parsing discovery message version. Version: {version}.", version);
                return true;
            }
        }

        /// <summary>
        /// Multicasts DiscoverAnotherServer and gathers the AcknowledgeAnotherServer replies
        /// through the base class's GetEndpoints.
        /// </summary>
        public async Task<List<IRegistrationServerEndpoint>> GetAnotherServers(CancellationToken cancellationToken = default(CancellationToken))
        {
            return await GetEndpoints(Command.DiscoverAnotherServer,
                Command.AcknowledgeAnotherServer,
                _webApiSettings,
                cancellationToken);
        }

        public virtual void Dispose()
        {
            // Unsubscribes first so no replies go out during shutdown, then stops the periodic
            // announcements before telling the group the server is shutting down; the final send
            // blocks until it is done.
            DiscoveryMember.HandleRequest -= HandleRequest;

            _periodicTask.Stop();

            DiscoveryMember.MulticastMessage(Command.ServerShutdown, _webApiSettings).Wait();
        }
    }
}
