/*
 * Entry point that migrates a local SQLite database, loads discovery configuration from it and a
 * settings file, and runs a discovery server until SIGINT or SIGTERM. It exits with 2 for missing
 * arguments, 1 if configuration fails to load, and 0 after a signal.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;
using Evvovik.Discovery.Sql;
using Evvovik.Threading;

namespace Evvovik.Discovery
{
	class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 5)
			{
				Console.Error.WriteLine("Usage: Evvovik.Discovery <settings json file> <scheme> <port> <legacy port> <legacy relative path>");
				return 2;
			}

			using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
			var logger = loggerFactory.CreateLogger("Evvovik.Discovery");
			using var databaseContext = new DiscoveryDatabaseContextFactory().CreateDbContext(args);
			// Applies pending migrations so the configuration table exists before it is read.
			databaseContext.Database.Migrate();

			IDiscoveryConfiguration config;
			try
			{
				config = DatabaseDiscoveryConfiguration.Create(databaseContext, args[0]);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			using var member = new UdpDiscoveryMember(logger, config);
			// Declared after the member so it is disposed first, letting its shutdown message go
			// out while the member is still open.
			using var server = new DiscoveryServer(logger, member, config, new ThreadingUtility(), new PeriodicTaskFactory(),
				new DiscoveryWebApiSettings(args[1], int.Parse(args[2]), int.Parse(args[3]), args[4]));
			logger.LogInformation("Discovery server {id} is up on {endpoint}.", member.DiscoveryMemberId, config.Endpoint);

			var stopped = new ManualResetEventSlim();
			Action<PosixSignalContext> stop = context =>
			{
				// Cancelling the default termination lets Main return normally, so the using
				// declarations dispose the server and the member.
				context.Cancel = true;
				stopped.Set();
			};
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
			{
				stopped.Wait();
			}

			return 0;
		}
	}
}
