using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Evvovik.Discovery.Sql
{
    internal class DiscoveryDatabaseContextFactory : IDbContextFactory<DiscoveryDatabaseContext>
    {
        public DiscoveryDatabaseContext Create(DbContextFactoryOptions options)
        {
            var builder = new DbContextOptionsBuilder<DiscoveryDatabaseContext>();

            builder.UseSqlite("Data Source=Evvovik.Discovery.db;");


            return new DiscoveryDatabaseContext(builder.Options);
        }
    }
}
