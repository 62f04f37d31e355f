/*
 * Describes the current EF Core model of the discovery configuration table. EF tooling compares
 * against it when generating the next migration, so it must stay in step with
 * DiscoveryConfigurationData.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Evvovik.Discovery.Sql;

namespace Evvovik.Discovery.Server.Migrations
{
    [DbContext(typeof(DiscoveryDatabaseContext))]
    class DiscoveryDatabaseContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            modelBuilder.Entity("Evvovik.Discovery.Sql.DiscoveryConfigurationData", b =>
                {
                    // ValueGeneratedOnAdd lets EF Core create the Guid key when a row is inserted
                    // without one.
                    b.Property<Guid>("UniqueId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Address");

                    b.Property<TimeSpan>("MaxResponseWaitTime");

                    b.Property<TimeSpan>("MinResponseWaitTime");

                    b.Property<int>("Port");

                    b.HasKey("UniqueId");

                    b.ToTable("DiscoveryConfiguration");
                });
        }
    }
}
