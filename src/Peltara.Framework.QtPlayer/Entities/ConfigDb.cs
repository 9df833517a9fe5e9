/*
 * EF Core context over the settings table, reached by a connection string, the default one from
 * Config when none is given, or by ready-made options.
 */
using Peltara.Framework.EFCore;
using Microsoft.EntityFrameworkCore;

namespace Peltara.Framework.QtPlayer.Entities
{
    internal class ConfigDb : AbstractGfContext
    {        
        /// <summary>
        /// Creates the table in an in-memory test database. Its composite primary key matches the
        /// key configured on Setting, while most of its columns are not mapped.
        /// </summary>
        internal const string CreateSqlStatement = "CREATE TABLE settings (key TEXT not null, value TEXT, defaultvalue TEXT, minvalue TEXT, maxvalue TEXT, label TEXT, synced INTEGER, lastmodifieddate TEXT, type INTEGER default 0, editmode INTEGER default 0, accessmode INTEGER default 0, description TEXT, possiblevalues TEXT, source TEXT,sectionKey TEXT, sectionName TEXT, moduleKey TEXT not null, moduleName TEXT, moduleDescription TEXT, PRIMARY KEY(key, moduleKey))";
    

        public ConfigDb() : this(Config.DefaultConfigConnecionString)
        {
            
        }

        public ConfigDb(string connectionString) :
            this(new DbContextOptionsBuilder().UseSqlite(connectionString).Options)
        {
        }

        public ConfigDb(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Setting> Settings { get; set; }


    }
}
