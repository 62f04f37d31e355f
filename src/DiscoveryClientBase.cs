/*
 * Gives derived clients a request-and-collect round. GetEndpoints multicasts a request and gathers
 * replies for a while. CollectResponses passes on only the messages addressed to this member's id,
 * so a round sees replies only if a derived class feeds it incoming messages. The private event
 * links the two for the length of one round. Answers are keyed by sender, so a server that replies
 * twice counts once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;
using Evvovik.Threading;

namespace Evvovik.Discovery
{
    public abstract class DiscoveryClientBase
    {
        private readonly IDiscoveryConfiguration _config;
        private readonly IThreadingUtility _threadingUtility;

        protected DiscoveryClientBase(ILogger logger, IDiscoveryMember discoveryMember, IDiscoveryConfiguration config,
            IThreadingUtility threadingUtility, Guid discoveryMemberId)
        {
            Logger = logger;
            DiscoveryMember = discoveryMember;
            _config = config;
            _threadingUtility = threadingUtility;
            DiscoveryMemberId = discoveryMemberId;
        }

        protected ILogger Logger { get; }

        protected IDiscoveryMember DiscoveryMember { get; }

        protected Guid DiscoveryMemberId { get; }

        private event Action<DiscoveryRequestEventArgs> ResponseReceived;

        /// <summary>
        /// Returns after MinResponseWaitTime once an answer has come, else at MaxResponseWaitTime.
        /// </summary>
        protected async Task<List<IRegistrationServerEndpoint>> GetEndpoints(Command request, Command response,
            DiscoveryWebApiSettings webApiSettings, CancellationToken cancellationToken)
        {
            var answers = new ConcurrentDictionary<Guid, IRegistrationServerEndpoint>();
            // RunContinuationsAsynchronously keeps the awaiting round from resuming on the
            // receiving thread inside TrySetResult.
            var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<DiscoveryRequestEventArgs> collect = eventArgs =>
            {
                if (eventArgs.Command != response)
                    return;

                answers.TryAdd(eventArgs.Payload.Sender,
                    new RegistrationServerEndpoint(eventArgs.Payload.Sender, eventArgs.RemoteEndPoint.Address, eventArgs.Payload.WebApiSettings));
                // Later replies still land in the dictionary until the round returns, and repeated
                // TrySetResult calls are harmless.
                answered.TrySetResult();
            };

            ResponseReceived += collect;
            try
            {
                // The maximum wait starts before the send, so it counts from the start of the
                // round. With a 100 ms minimum and a 500 ms maximum, a reply at 50 ms ends the
                // round at about 100 ms; with no reply it ends at about 500 ms.
                var maxWait = _threadingUtility.Delay(_config.MaxResponseWaitTime, cancellationToken);
                // No receiver and no remote endpoint are given, so the request goes to the whole
                // group with this member as sender.
                await DiscoveryMember.MulticastMessage(request, webApiSettings, DiscoveryMemberId, null, null, null, cancellationToken);
                await _threadingUtility.Delay(_config.MinResponseWaitTime, cancellationToken);
                // WhenAny never rethrows, so a cancellation after the minimum wait still returns
                // the answers gathered so far. A cancellation during the minimum wait throws from
                // the line above.
                await Task.WhenAny(answered.Task, maxWait);
                // The values are copied to a list, so replies arriving after the return don't
                // change the result.
                return answers.Values.ToList();
            }
            finally
            {
                ResponseReceived -= collect;
            }
        }

        protected void CollectResponses(DiscoveryRequestEventArgs eventArgs)
        {
            // Group messages carry no receiver, and a null Receiver never equals a Guid, so they
            // are never passed on.
            if (eventArgs.Payload.Receiver == DiscoveryMemberId)
                ResponseReceived?.Invoke(eventArgs);
        }
    }
}
