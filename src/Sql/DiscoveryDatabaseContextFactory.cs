/*
 * Builds the SQLite discovery context both for EF design-time tooling and for Program at run time;
 * the file Evvovik.Discovery.db is resolved relative to the current working directory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Evvovik.Discovery.Sql
{
    internal class DiscoveryDatabaseContextFactory : IDesignTimeDbContextFactory<DiscoveryDatabaseContext>
    {
        public DiscoveryDatabaseContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<DiscoveryDatabaseContext>();

            builder.UseSqlite("Data Source=Evvovik.Discovery.db;");


            return new DiscoveryDatabaseContext(builder.Options);
        }
    }
}
