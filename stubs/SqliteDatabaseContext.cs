// Stand-in for the maker's shared library Evvovik.Data.Entity, which can't be had: the members called here.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Evvovik.Data.Entity
{
    public abstract class SqliteDatabaseContext<TContext> : DbContext where TContext : DbContext
    {
        protected SqliteDatabaseContext(DbContextOptions<TContext> options) : base(options)
        {
        }

        public IDbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }
    }
}
