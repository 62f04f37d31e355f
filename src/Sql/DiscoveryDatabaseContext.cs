/*
 * EF Core context for the SQLite discovery database, exposing the configuration rows; its options,
 * including the connection, come from the caller.
 */
using Microsoft.EntityFrameworkCore;
using Evvovik.Data.Entity;

namespace Evvovik.Discovery.Sql
{
    public class DiscoveryDatabaseContext : SqliteDatabaseContext<DiscoveryDatabaseContext>
    {
        public DbSet<DiscoveryConfigurationData> ConfigurationData { get; set; }

        public DiscoveryDatabaseContext(DbContextOptions<DiscoveryDatabaseContext> options) : base(options)
        {
        }
    }
}
