/*
 * Runs discovery servers over real UDP sockets on this host and checks them from outside. The
 * tests cover how a server answers discover requests, finds other servers, announces itself while
 * starting and stopping, and moves to a new group after its endpoint changes. Each test instance
 * gets its own group port from Given.Settings.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Evvovik.Discovery.Configuration;
using Xunit;

namespace Evvovik.Discovery.Tests
{
    public class DiscoveryServerTests
    {
        private readonly JsonFileDiscoveryConfiguration _config = Given.Settings();

        /// <summary>
        /// Given.Server offers https on 5001 with legacy port 8080. Version 2.1 is expected to get
        /// 5001 over https, while a missing version or 1.0 gets 8080 over http.
        /// </summary>
        [Theory]
        [InlineData("DiscoverServer", "2.1", "AcknowledgeServer", 5001)]
        [InlineData("DiscoverServer", null, "AcknowledgeServer", 8080)]
        [InlineData("DiscoverAnotherServer", "1.0", "AcknowledgeAnotherServer", 8080)]
        public void AnswersARequestAtItsSourceWithTheSettingsForItsVersion(string request, string version, string response, int port)
        {
            using var member = Given.Member(_config);
            using var server = Given.Server(member, _config);
            using var client = new UdpClient(0);
            var clientId = Guid.NewGuid();

            // Garbage goes first, so the server must keep listening past a datagram that is not
            // JSON.
            client.Send(new byte[] { 1, 2, 3 }, _config.Endpoint);
            // The request carrying the server's own member id is expected to go unanswered, so the
            // single reply read below must be addressed to clientId.
            foreach (var sender in new[] { member.DiscoveryMemberId, clientId })
                client.Send(JsonSerializer.SerializeToUtf8Bytes(new { Command = request, Payload = new { Sender = sender, Version = version } }), _config.Endpoint);

            // With a 3 second timeout, a missing reply makes Receive throw a SocketException
            // instead of hanging.
            client.Client.ReceiveTimeout = 3000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            // This client never joined the group, so the reply can only reach it if it is sent
            // back to the request's source.
            var message = JsonDocument.Parse(client.Receive(ref from)).RootElement;
            var answer = message.GetProperty("Payload").Deserialize<DiscoveryPayload>();
            Assert.Equal(response, message.GetProperty("Command").GetString());
            Assert.Equal(clientId, answer.Receiver);
            Assert.Equal(port, answer.WebApiSettings.Port);
            Assert.Equal(port == 8080 ? "http" : "https", answer.WebApiSettings.Scheme);
        }

        [Fact]
        public async Task GetAnotherServersFindsTheOtherServersOrNone()
        {
            // A zero minimum lets an empty round end at the 500 ms maximum and an answered round
            // end as soon as a reply arrives.
            _config.MinResponseWaitTime = TimeSpan.Zero;
            using var member = Given.Member(_config);
            using var server = Given.Server(member, _config);

            // A lone server must not list itself.
            Assert.Empty(await server.GetAnotherServers());

            using var otherMember = Given.Member(_config);
            using var otherServer = Given.Server(otherMember, _config);
            var found = Assert.Single(await server.GetAnotherServers());
            Assert.Equal(otherMember.DiscoveryMemberId, found.ServerId);
            Assert.Equal(IPAddress.Loopback, found.Address);
        }

        [Fact]
        public async Task AnnouncesServerUpItsServicesAndServerShutdownToTheGroup()
        {
            using var listener = Given.Member(_config);
            // Listening starts before the server is built, so nothing it sends from construction
            // on is missed.
            var received = Given.Listen(listener);
            using var member = Given.Member(_config);

            // Disposing the server at the end of this block is expected to send ServerShutdown.
            using (var server = Given.Server(member, _config))
            {
                await server.SendServiceUpNotification("printer");
                await server.SendServiceDownNotification(null);
            }

            // Given.Next consumes the commands it skips, so these four reads also expect this
            // order of arrival.
            Assert.Equal(member.DiscoveryMemberId, Given.Next(received, Command.ServerUp).Sender);
            Assert.Equal("printer", Given.Next(received, Command.ServiceUp).ServiceName);
            Assert.Null(Given.Next(received, Command.ServiceDown).ServiceName);
            Assert.Equal(member.DiscoveryMemberId, Given.Next(received, Command.ServerShutdown).Sender);
        }

        [Fact]
        public async Task AfterChangeEndpointAnswersOnTheNewGroupOnly()
        {
            // A database-backed configuration is used because it can raise Changed, which the JSON
            // file configuration never does.
            using var context = Given.MigratedDatabase();
            var config = new DatabaseDiscoveryConfiguration(context, _config);
            // The new group has another address and, from Given.Settings, another port.
            var newGroup = Given.Settings("239.1.2.4");
            using var member = Given.Member(config);
            using var server = Given.Server(member, config);
            using var oldGroupClient = Given.Member(_config);
            using var newGroupClient = Given.Member(newGroup);
            var oldGroupAnswers = Given.Listen(oldGroupClient);
            var newGroupAnswers = Given.Listen(newGroupClient);

            // The endpoint changes before either request is sent, so the server should already
            // have left the old group.
            config.ChangeEndpoint(newGroup.Endpoint);
            await oldGroupClient.MulticastMessage(Command.DiscoverServer, null);
            await newGroupClient.MulticastMessage(Command.DiscoverServer, null);

            Assert.NotNull(Given.Next(newGroupAnswers, Command.AcknowledgeServer));
            // A shorter 500 ms timeout is used, and null means no acknowledgement came on the old
            // group.
            Assert.Null(Given.Next(oldGroupAnswers, Command.AcknowledgeServer, 500));
        }
    }
}
