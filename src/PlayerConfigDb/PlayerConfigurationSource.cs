/*
 * Describes where the settings database lives and how its keys are shaped, and builds the provider
 * that reads it. The constructor takes the file path from the data source of the SQLite connection
 * string. It splits that path into a directory, watched by a physical file provider, and a file
 * name, which the provider uses for its existence check and its change watch.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace Peltara.Extensions.Configuration.PlayerConfigDb
{
    public class PlayerConfigurationSource : FileConfigurationSource
    {
        public PlayerConfigurationSource(string rootModuleKey = null, 
            bool removeUnderlines = false, 
            string connectionString = null, 
            bool reloadOnChange = false, 
            bool replaceDotWithColon = false,
            bool optional = false)
        {
            RootModuleKey = rootModuleKey;
            RemoveUnderlines = removeUnderlines;
            ReplaceDotWithColon = replaceDotWithColon;
            
            // Without a connection string, the database defaults to data/db/config.db under a root
            // directory chosen by operating system.
            var rootDir = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "C:\\GVClient" : "/opt/peltara";
            var defaultDbPath = System.IO.Path.Combine(rootDir, "data", "db", "config.db");
            ConnectionString = connectionString ?? $"Data Source={defaultDbPath}";
            
            var connStrBuilder = new SqliteConnectionStringBuilder(ConnectionString);

            Path = connStrBuilder.DataSource;
            // FileInfo resolves a relative data source against the current directory before the
            // directory and file name are taken from it.
            var fileInfo = new FileInfo(Path);
            FileProvider = new PhysicalFileProvider(fileInfo.Directory.FullName);
            FileName = fileInfo.Name;
            Optional = optional;
            ReloadOnChange = reloadOnChange;
        }

        public string RootModuleKey { get; }

        public bool RemoveUnderlines { get; }

        public string ConnectionString { get; }

        public string FileName { get; }

        public bool ReplaceDotWithColon { get; }

        public override IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            // EnsureDefaults only fills values that are still unset, so the file provider created
            // in the constructor is kept.
            EnsureDefaults(builder);
            return new PlayerConfigurationProvider(this);
        }
    }
}
