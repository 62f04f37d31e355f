/*
 * Builds the shared test fixtures: migrated SQLite contexts, settings with a port of their own, a
 * settings file, members, and servers with fixed web API settings. It also provides a queue that
 * collects everything a member hears, from which tests wait for one command at a time through
 * Next.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Discovery.Configuration;
using Evvovik.Discovery.Sql;
using Evvovik.Threading;

namespace Evvovik.Discovery.Tests
{
    internal static class Given
    {
        /// <summary>
        /// Interlocked.Increment is atomic, so the first port handed out is 21001 and each later
        /// call gets the next one, even across parallel tests.
        /// </summary>
        private static int _lastPort = 21000;

        public static DiscoveryDatabaseContext MigratedDatabase(string path = null)
        {
            var context = new DiscoveryDatabaseContext(new DbContextOptionsBuilder<DiscoveryDatabaseContext>()
                .UseSqlite("Data Source=" + (path ?? Path.GetTempFileName())).Options);
            // Migrate creates the schema, so an empty file works as a new database.
            context.Database.Migrate();
            return context;
        }

        // A port for each, so that tests running side by side don't hear each other.
        public static JsonFileDiscoveryConfiguration Settings(string address = "239.1.2.3")
        {
            return new JsonFileDiscoveryConfiguration
            {
                Address = address,
                Port = Interlocked.Increment(ref _lastPort),
                MinResponseWaitTime = TimeSpan.FromMilliseconds(100),
                MaxResponseWaitTime = TimeSpan.FromMilliseconds(500)
            };
        }

        public static void SettingsFile(string path, JsonFileDiscoveryConfiguration settings)
        {
            // Only the four stored settings are written. The anonymous object keeps the private
            // path and the computed Endpoint out of the file.
            File.WriteAllText(path, JsonSerializer.Serialize(new { settings.Address, settings.Port, settings.MinResponseWaitTime, settings.MaxResponseWaitTime }));
        }

        public static UdpDiscoveryMember Member(IDiscoveryConfiguration config)
        {
            return new UdpDiscoveryMember(NullLogger.Instance, config);
        }

        public static DiscoveryServer Server(UdpDiscoveryMember member, IDiscoveryConfiguration config)
        {
            // Every test server advertises https on 5001 with legacy port 8080 and path api, and
            // the answer tests rely on these numbers.
            return new DiscoveryServer(NullLogger.Instance, member, config, new ThreadingUtility(), new PeriodicTaskFactory(),
                new DiscoveryWebApiSettings("https", 5001, 8080, "api"));
        }

        public static BlockingCollection<DiscoveryRequestEventArgs> Listen(UdpDiscoveryMember member)
        {
            var received = new BlockingCollection<DiscoveryRequestEventArgs>();
            // The handler runs on the member's receive loop, and the BlockingCollection lets the
            // test thread wait for items added there.
            member.HandleRequest += (sender, eventArgs) => received.Add(eventArgs);
            return received;
        }

        public static DiscoveryPayload Next(BlockingCollection<DiscoveryRequestEventArgs> received, Command command, int timeoutMilliseconds = 3000)
        {
            // Each take waits up to the full timeout again, and each skipped item is consumed.
            // With the default 3000 ms and nothing arriving, this returns null after about 3
            // seconds.
            while (received.TryTake(out var eventArgs, timeoutMilliseconds))
            {
                if (eventArgs.Command == command)
                    return eventArgs.Payload;
            }
            return null;
        }
    }
}
