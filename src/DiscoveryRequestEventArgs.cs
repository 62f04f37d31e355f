/*
 * Passes one received command, its payload and the sender's address to HandleRequest subscribers.
 * A subscriber can mark the request handled, and that flag only ever goes from false to true.
 */
using System;
using System.Net;

namespace Evvovik.Discovery
{
    public class DiscoveryRequestEventArgs : EventArgs
    {
        public DiscoveryRequestEventArgs(Command command, DiscoveryPayload payload, IPEndPoint remoteEndPoint)
        {
            Command = command;
            Payload = payload;
            RemoteEndPoint = remoteEndPoint;
        }

        public Command Command { get; }

        public DiscoveryPayload Payload { get; }

        public IPEndPoint RemoteEndPoint { get; }

        public bool RequestHandled { get; private set; }

        public void SetRequestHandled()
        {
            RequestHandled = true;
        }
    }
}
