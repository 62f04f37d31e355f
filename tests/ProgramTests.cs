/*
 * Runs the built program as a child dotnet process in a temporary working folder. Without a
 * settings file it must fail with a message on standard error and a nonzero exit code. With the
 * file it must announce itself, answer a discover request with the port from its arguments, and on
 * SIGTERM send ServerShutdown, exit with code 0 and delete the settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Evvovik.Discovery.Tests
{
    public class ProgramTests
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public async Task StartsFromTheSettingsFileAnswersAndShutsDownOnSigterm()
        {
            using (var withoutSettings = Start())
            {
                // ReadToEnd returns only once the process closes standard error, so it also waits
                // out the failed start.
                Assert.Contains("There is no discovery configuration in the database.", withoutSettings.StandardError.ReadToEnd());
                withoutSettings.WaitForExit();
                Assert.NotEqual(0, withoutSettings.ExitCode);
            }

            var settings = Given.Settings();
            Given.SettingsFile(Path.Combine(_folder, "discovery.json"), settings);
            using var client = Given.Member(settings);
            var received = Given.Listen(client);
            using var program = Start();

            // The first two output lines are joined, so the up message may appear in either one.
            Assert.Contains("is up", program.StandardOutput.ReadLine() + program.StandardOutput.ReadLine());
            await client.MulticastMessage(Command.DiscoverServer, null);
            Assert.Equal(5000, Given.Next(received, Command.AcknowledgeServer).WebApiSettings.Port);
            // This sends SIGTERM through the kill command, so the test needs a system that has
            // that command.
            Process.Start("kill", "-TERM " + program.Id).WaitForExit();

            Assert.NotNull(Given.Next(received, Command.ServerShutdown));
            program.WaitForExit();
            Assert.Equal(0, program.ExitCode);
            Assert.False(File.Exists(Path.Combine(_folder, "discovery.json")));
        }

        private Process Start()
        {
            // The settings path is relative to the working folder, and the 5000 here is the port
            // the acknowledgement below is expected to carry.
            var arguments = new[] { Path.Combine(AppContext.BaseDirectory, "Evvovik.Discovery.dll"), "discovery.json", "http", "5000", "8080", "api" };
            return Process.Start(new ProcessStartInfo("dotnet", arguments)
            {
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }
    }
}
