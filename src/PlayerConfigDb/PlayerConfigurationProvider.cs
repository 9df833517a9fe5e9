/*
 * Reads configuration pairs from the settings table of a SQLite database into the provider's Data
 * dictionary. The source supplies the connection string, the file provider and file name used to
 * check that the database exists, and the key-shaping options. Load reads each row that has a
 * module key and a key, shapes its key through GetKey, and stores the value or, failing that, the
 * default. With reload enabled, each change to the database file triggers a delayed Load.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System.Threading;

namespace Peltara.Extensions.Configuration.PlayerConfigDb
{
    internal class PlayerConfigurationProvider : ConfigurationProvider
    {
        public PlayerConfigurationProvider(PlayerConfigurationSource playerConfigurationSource)
        {
            Source = playerConfigurationSource;

            // ChangeToken.OnChange creates a fresh watch token after each firing, so every later
            // change to the file is seen, not just the first.
            if (Source.ReloadOnChange && Source.FileProvider != null)
            {
                ChangeToken.OnChange(
                    () => Source.FileProvider.Watch(Source.FileName),
                    () => {
                        // The pause lets the file finish changing before it is read. Because the
                        // catch swallows errors, a failed load leaves the previous Data in place.
                        Thread.Sleep(Source.ReloadDelay);
                        try
                        {
                            Load();
                        }
                        catch (Exception)
                        {
                            // the database is being replaced or locked: keep the settings of the last load
                        }
                    });
            }
        }

        private PlayerConfigurationSource Source { get; }

        public override void Load()
        {
            var fileInfo = Source.FileProvider?.GetFileInfo(Source.FileName);
            // fileInfo is null when the source has no file provider, and that case is treated like
            // a missing file.
            if (fileInfo == null || !fileInfo.Exists)
            {
                if (Source.Optional)
                {
                    // A missing optional database gives an empty case-insensitive set instead of
                    // an error.
                    Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    var message = new StringBuilder($"The configuration file '{Source.Path}' was not found and is not optional.");
                    if (!string.IsNullOrEmpty(fileInfo?.PhysicalPath))
                    {
                        message.Append($" The physical path is '{fileInfo.PhysicalPath}'.");
                    }

                    throw new FileNotFoundException(message.ToString());
                }
            }
            else
            {
                using (var connection = new SqliteConnection(Source.ConnectionString))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "SELECT ModuleKey, `Key`, DefaultValue, `Value` FROM settings WHERE moduleKey is NOT NULL AND `key` IS NOT NULL;";
                    var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var key = GetKey(dataReader);

                            // Value takes priority over DefaultValue. If both are null, the key is
                            // still stored with a null value.
                            var value = GetStringOrNull(dataReader, 3) ?? GetStringOrNull(dataReader, 2);
                            // TryAdd keeps the first row for each key, so a later row whose shaped
                            // key matches it, ignoring case, is dropped.
                            data.TryAdd(key, value);

                        }
                    }
                    Data = data;
                    // OnReload signals the reload token so that consumers of this provider see the
                    // new Data.
                    this.OnReload();
                }
            }
        }

        private string GetStringOrNull(SqliteDataReader dr, int ordinal)
        {
            return dr.IsDBNull(ordinal) ? null : dr.GetString(ordinal);
        }

        /// <summary>
        /// For example, module "Net" and key "proxy_host.port" give "Net:proxy_host.port". With
        /// RootModuleKey "Net" this becomes "proxy_host.port", RemoveUnderlines turns it into
        /// "proxyhost.port", and ReplaceDotWithColon turns it into "proxyhost:port".
        /// </summary>
        private string GetKey(SqliteDataReader dr)
        {
            var moduleKey = dr.GetString(0);
            var key = dr.GetString(1);

            var combinedKey = moduleKey + ":" + key;

            if (Source.RootModuleKey != null && string.Equals(moduleKey, Source.RootModuleKey, StringComparison.OrdinalIgnoreCase))
            {
                combinedKey = key;
            }

            if (Source.RemoveUnderlines)
            {
                combinedKey = combinedKey.Replace("_", string.Empty);
            }

            if (Source.ReplaceDotWithColon)
            {
                combinedKey = combinedKey.Replace('.', ':');
            }

            return combinedKey;
        }
    }


}
