/*
 * Keeps one set of discovery settings in memory, backed by a single database row that is read with
 * FirstOrDefault and written back on every change. The static Create path prefers a JSON file when
 * one exists: its values overwrite the row, and the file is then removed so later starts read the
 * database alone. The public constructor does the opposite and falls back to its defaults only
 * when the table is empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.Discovery.Sql;

// ReSharper disable ArgumentsStyleOther
// ReSharper disable ArgumentsStyleLiteral
namespace Evvovik.Discovery.Configuration
{
    public class DatabaseDiscoveryConfiguration : IDiscoveryConfiguration
    {
        private readonly DiscoveryDatabaseContext _databaseContext;

        /// <summary>
        /// Throws only for a null path. A path to a missing file is allowed, but the database must
        /// then already hold settings.
        /// </summary>
        public static IDiscoveryConfiguration Create(DiscoveryDatabaseContext databaseContext, string jsonFilePath)
        {
            if (jsonFilePath == null) throw new ArgumentNullException(nameof(jsonFilePath));
            var configFromFile = File.Exists(jsonFilePath) ? JsonFileDiscoveryConfiguration.Load(jsonFilePath) : null;
            return Create(databaseContext, configFromFile);
        }

        /// <summary>
        /// File values take precedence over stored ones. The database is consulted only when there
        /// is no file, and an empty table then makes startup fail.
        /// </summary>
        private static IDiscoveryConfiguration Create(DiscoveryDatabaseContext databaseContext, JsonFileDiscoveryConfiguration fileConfig = null)
        {
            var cfg = new DatabaseDiscoveryConfiguration(databaseContext);

            if (fileConfig != null)
            {
                cfg.TakeValuesOverFromOtherConfig(fileConfig);
                fileConfig.DeleteConfigFile();
            }
            else if (!cfg.TryLoadFromDatabase())
            {
                throw new Exception("There is no discovery configuration in the database. Please provide initial settings via json file.");
            }

            return cfg;
        }

        /// <summary>
        /// Occurs if the configuration has changed.
        /// </summary>
        public event EventHandler<DiscoveryConfigurationEventArgs> Changed;

        public IPEndPoint Endpoint { get; private set; }
        
        public TimeSpan MinResponseWaitTime { get; private set; }

        public TimeSpan MaxResponseWaitTime { get; private set; }

        /// <summary>
        /// Leaves Endpoint null and both wait times zero until a load or a takeover fills them.
        /// </summary>
        protected DatabaseDiscoveryConfiguration(DiscoveryDatabaseContext databaseContext)
        {
            this._databaseContext = databaseContext;
        }

        public DatabaseDiscoveryConfiguration(DiscoveryDatabaseContext databaseContext, IDiscoveryConfiguration defaultConfiguration)
            : this(databaseContext)
        {
            if (defaultConfiguration == null) throw new ArgumentNullException(nameof(defaultConfiguration));

            if (!TryLoadFromDatabase())
            {
                TakeValuesOverFromOtherConfig(defaultConfiguration);
            }
        }

        /// <summary>
        /// Only the endpoint changes, and the current wait times are written back as they are. If
        /// saving throws, Endpoint keeps its old value and Changed is not raised.
        /// </summary>
        public void ChangeEndpoint(IPEndPoint endPoint)
        {
            if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));

            StoreConfigToDatabase(endPoint, MinResponseWaitTime, MaxResponseWaitTime);

            Changed?.Invoke(this, new DiscoveryConfigurationEventArgs(this));
        }

        private void TakeValuesOverFromOtherConfig(IDiscoveryConfiguration defaultConfiguration)
        {
            // take all values over
            MinResponseWaitTime = defaultConfiguration.MinResponseWaitTime;
            MaxResponseWaitTime = defaultConfiguration.MaxResponseWaitTime;
            Endpoint = defaultConfiguration.Endpoint;

            StoreConfigToDatabase(defaultConfiguration.Endpoint, defaultConfiguration.MinResponseWaitTime, defaultConfiguration.MaxResponseWaitTime);
        }

        private bool TryLoadFromDatabase()
        {
            // Only the first row is used and any further rows are ignored. IPAddress.Parse throws
            // if the stored address text is not a valid address.
            var data = _databaseContext.ConfigurationData.FirstOrDefault();
            if (data == null)
            {
                return false;
            }

            Endpoint = new IPEndPoint(IPAddress.Parse(data.Address), data.Port);
            MinResponseWaitTime = data.MinResponseWaitTime;
            MaxResponseWaitTime = data.MaxResponseWaitTime;

            return true;
        }

        private void StoreConfigToDatabase(IPEndPoint endPoint, TimeSpan minResponseWaitTime, TimeSpan maxResponseWaitTime)
        {
            // The lookup and the insert or update share one transaction, so a failure before
            // Commit leaves the stored row untouched.
            using (var transaction = _databaseContext.BeginTransaction())
            {
                var data = _databaseContext.ConfigurationData.FirstOrDefault();
                if (data == null)
                {
                    _databaseContext.Add(data = new DiscoveryConfigurationData());
                }

                data.MinResponseWaitTime = minResponseWaitTime;
                data.MaxResponseWaitTime = maxResponseWaitTime;
                data.Address = endPoint.Address.ToString();
                data.Port = endPoint.Port;

                _databaseContext.SaveChanges();

                transaction.Commit();
            }

            // Set after Commit, so the in-memory endpoint never runs ahead of what was saved.
            Endpoint = endPoint;
        }
    }
}
