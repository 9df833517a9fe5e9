/*
 * EF Core context for the statistics database, which holds tool versions and playtime rows. It is
 * set up by options, by an explicit connection string applied in OnConfiguring, or by the default
 * stats path from Config. CreateInMemoryDb builds a context on a caller-owned in-memory SQLite
 * connection, and SetVersionAsync records a tool's version together with its change time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltara.Framework.EFCore;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Peltara.Framework.QtPlayer.Entities
{

    

    public class StatsDb : AbstractGfContext
    {
        private readonly string connectionString;
        public const string InMemoryConnectionString = "DataSource=:memory:";

        private const string CreateSqlStatement_toolinfos =
            "CREATE TABLE toolinfos(toolName TEXT PRIMARY KEY, version TEXT, lastmodified TEXT)";


        private const string CreateSqlStatement_playtime =
            "CREATE TABLE playtime (_ID INTEGER PRIMARY KEY, screennr INTEGER, spotid INTEGER, playtime TEXT, content TEXT, success INTEGER, sent INTEGER)";

        public StatsDb(DbContextOptions options) : base(options)
        {
        }

        public StatsDb() : this(Config.DefaultStatsConnectionString)
        {
        }

        /// <summary>
        /// Only stores the string, and OnConfiguring applies it. The options constructor leaves it
        /// null, so nothing is added there.
        /// </summary>
        public StatsDb(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbSet<ToolInfo> ToolInfos { get; set; }

        public DbSet<Playtime> Playtimes { get; set; }

        /// <summary>
        /// The caller keeps ownership of the connection, and the data lives as long as the
        /// connection stays open. Tables are created only when this call opens the connection. An
        /// already open connection is assumed to have them, which lets several contexts share one
        /// in-memory database.
        /// </summary>
        public static StatsDb CreateInMemoryDb(SqliteConnection con)
        {
            if (!string.Equals(con.ConnectionString, InMemoryConnectionString, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception($"Connection string must be '{InMemoryConnectionString}'");
            }
            var mustOpen = con.State != System.Data.ConnectionState.Open;
            var options = new DbContextOptionsBuilder<StatsDb>().UseSqlite(con).Options;
            var db = new StatsDb(options);
            if (mustOpen)
            {
                con.Open();
                db.Database.ExecuteSqlCommand(CreateSqlStatement_toolinfos);
                db.Database.ExecuteSqlCommand(CreateSqlStatement_playtime);
            }

            return db;
        }

        /// <summary>
        /// Finds the tool ignoring case and adds it if it is absent. Version and LastModified
        /// (local time) are updated only when the version text differs ignoring case: "1.2" stored
        /// and "1.2" given changes nothing, while "1.3" sets both. A new tool given a null version
        /// keeps a default LastModified, because null equals null.
        /// </summary>
        public async Task<ToolInfo> SetVersionAsync(string toolName, string version,
                CancellationToken cancellationToken = default)
        {
            var toolInfo =
                await ToolInfos.FirstOrDefaultAsync(x => x.ToolName.ToUpper() == toolName.ToUpper(), cancellationToken);
            if (toolInfo == null)
            {
                toolInfo = new ToolInfo {ToolName = toolName};
                await ToolInfos.AddAsync(toolInfo, cancellationToken);
            }

            if (!string.Equals(version, toolInfo?.Version, StringComparison.InvariantCultureIgnoreCase))
            {
                toolInfo.LastModified = DateTime.Now;
                toolInfo.Version = version;
            }

            await SaveChangesAsync(cancellationToken);
            return toolInfo;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                optionsBuilder.UseSqlite(connectionString);
            }

            base.OnConfiguring(optionsBuilder);
        }
    }

}
