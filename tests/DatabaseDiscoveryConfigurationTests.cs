/*
 * Checks a configuration backed by a temporary SQLite file. Creating it from a JSON settings file
 * stores the settings and deletes the file. An empty table with no file fails. Changing the
 * endpoint raises Changed and persists the new value. Each test opens fresh contexts on the same
 * path to show the values outlive a context.
 */
using System;
using System.IO;
using System.Net;
using Evvovik.Discovery.Configuration;
using Evvovik.Discovery.Sql;
using Xunit;

namespace Evvovik.Discovery.Tests
{
    public class DatabaseDiscoveryConfigurationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty temp file,
        /// which the migration turns into a database.
        /// </summary>
        private readonly string _databasePath = Path.GetTempFileName();
        private readonly JsonFileDiscoveryConfiguration _settings = Given.Settings();

        [Fact]
        public void CreateTakesTheSettingsFileOverAndLaterReadsTheDatabase()
        {
            var jsonPath = Path.GetTempFileName();
            Given.SettingsFile(jsonPath, _settings);
            // In the first context the settings come from the JSON file, which the next assert
            // expects to be gone.
            using (var context = Database())
                DatabaseDiscoveryConfiguration.Create(context, jsonPath);

            Assert.False(File.Exists(jsonPath));
            // With the file deleted, the second context must get every value from the database
            // alone.
            using (var context = Database())
            {
                var config = DatabaseDiscoveryConfiguration.Create(context, jsonPath);
                Assert.Equal(_settings.Endpoint, config.Endpoint);
                Assert.Equal(_settings.MinResponseWaitTime, config.MinResponseWaitTime);
                Assert.Equal(_settings.MaxResponseWaitTime, config.MaxResponseWaitTime);
            }
        }

        [Fact]
        public void CreateFailsWithNoFileOnAnEmptyTableOrANullPath()
        {
            using var context = Database();

            // The .json path next to the database was never created, and the table is still empty,
            // so there is nothing to start from.
            var e = Assert.Throws<Exception>(() => DatabaseDiscoveryConfiguration.Create(context, _databasePath + ".json"));
            Assert.Equal("There is no discovery configuration in the database. Please provide initial settings via json file.", e.Message);
            Assert.Throws<ArgumentNullException>(() => DatabaseDiscoveryConfiguration.Create(context, null));
        }

        [Fact]
        public void TheDefaultsFillAnEmptyTableAndChangeEndpointStoresTheEndpoint()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("239.4.5.6"), 7001);
            using (var context = Database())
            {
                // Settings passed on an empty table become its stored defaults.
                var config = new DatabaseDiscoveryConfiguration(context, _settings);
                DiscoveryConfigurationEventArgs changed = null;
                config.Changed += (sender, eventArgs) => changed = eventArgs;

                config.ChangeEndpoint(endpoint);

                Assert.Same(config, changed.Configuration);
                // A null endpoint is expected to be refused with ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => config.ChangeEndpoint(null));
            }

            using (var context = Database())
            {
                var stored = new DatabaseDiscoveryConfiguration(context, Given.Settings());
                Assert.Equal(endpoint, stored.Endpoint);
                Assert.Equal(_settings.MinResponseWaitTime, stored.MinResponseWaitTime);
            }
        }

        private DiscoveryDatabaseContext Database()
        {
            return Given.MigratedDatabase(_databasePath);
        }
    }
}
