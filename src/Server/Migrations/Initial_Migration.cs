/*
 * Creates the DiscoveryConfiguration table in Up, drops it in Down and records the model it
 * targets for EF Core. The Migrate call in Program applies it once per database, keyed by the id
 * in the Migration attribute.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Evvovik.Discovery.Sql;

namespace Evvovik.Discovery.Server.Migrations
{
    [DbContext(typeof(DiscoveryDatabaseContext))]
    [Migration("20161115063145_Initial_Migration")]
    public class Initial_Migration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Address is nullable; the Guid, TimeSpan and int columns map non-nullable value
            // types.
            migrationBuilder.CreateTable(
                name: "DiscoveryConfiguration",
                columns: table => new
                {
                    UniqueId = table.Column<Guid>(nullable: false),
                    Address = table.Column<string>(nullable: true),
                    MaxResponseWaitTime = table.Column<TimeSpan>(nullable: false),
                    MinResponseWaitTime = table.Column<TimeSpan>(nullable: false),
                    Port = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // UniqueId is the primary key, matching the Key attribute on the entity.
                    table.PrimaryKey("PK_DiscoveryConfiguration", x => x.UniqueId);
                });
        }
        
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes all stored configuration rows.
            migrationBuilder.DropTable(
                name: "DiscoveryConfiguration");
        }

        /// <summary>
        /// Builds the target model.
        /// </summary>
        /// <param name="modelBuilder">The model builder.</param>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            modelBuilder.Entity("Evvovik.Discovery.Sql.DiscoveryConfigurationData", b =>
                {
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
