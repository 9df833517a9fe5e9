/*
 * Reads player settings from the SQLite settings table through one static ConfigDb context, with
 * typed accessors for the common module. The static constructor picks the Windows or Linux base
 * folder, builds connection strings for the config, gns and stats databases, and creates the
 * default context. InitInMemoryTestDb can later swap that context for an in-memory one seeded with
 * given values. Get and GetByModule query under a shared lock, prefer a row's Value over its
 * DefaultValue, and turn every failure into the caller's default or an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using System.Globalization;
using Peltara.Framework.QtPlayer.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Peltara.Framework.QtPlayer
{
    [Obsolete("Use Peltara.Framework.QtPlayer.Configuration.PlayerConfigurationSource instead.")]
    public class Config
    {
        /// <summary>
        /// Replaces the shared context with one on a fresh in-memory SQLite database, so later Get
        /// calls see only the given values. The connection is kept in a static field because an
        /// in-memory database disappears when its connection closes, and the previous one is closed
        /// first. Each value is stored as both Value and DefaultValue, and two entries with the
        /// same module and key make the save throw.
        /// </summary>
        internal static void InitInMemoryTestDb(IEnumerable<ConfigValue> configValues)
        {
            inMemoryConnection?.Close();
            inMemoryConnection = new SqliteConnection("DataSource=:memory:");
            inMemoryConnection.Open();
            var options = new DbContextOptionsBuilder<ConfigDb>().UseSqlite(inMemoryConnection).Options;
            db = new ConfigDb(options);
            var settingItems = configValues.Select(x => new Setting { ModuleKey = x.Module, Key = x.Key, Value = x.Value, DefaultValue = x.Value });
            // The table must exist before rows are added, because an in-memory database starts
            // empty.
            db.Database.ExecuteSqlCommand(ConfigDb.CreateSqlStatement);
            db.Settings.AddRange(settingItems);
            db.SaveChanges();
        }

        
        /// <summary>
        /// Serializes queries on the single shared context, since one DbContext instance must not
        /// run queries from several threads at once.
        /// </summary>
        private static readonly object Locker = new object();
        private static ConfigDb db;
        private static SqliteConnection inMemoryConnection; 

        static Config()
        {
            BasePath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? @"C:\GVClient" : "/opt/peltara";
            var gnsConnectionString = Path.Combine(BasePath, "data", "db", "gns.db");
            var configConnecionString = Path.Combine(BasePath, "data", "db", "config.db");
            var statsConnectionString = Path.Combine(BasePath, "data", "db", "stats.db");
            DefaultGnsConnectionString = $"Data Source={gnsConnectionString}";
            DefaultStatsConnectionString = $"Data Source={statsConnectionString}";
            DefaultConfigConnecionString = $"Data Source={configConnecionString}";
            // Must run after DefaultConfigConnecionString is set, because the parameterless
            // ConfigDb constructor reads that property.
            db = new ConfigDb();
        }

        public static string BasePath { get; }
        public static string BoxId { get => Get("common", "BOXID", string.Empty); }
        public static string DefaultConfigConnecionString { get;  }
        public static string DefaultGnsConnectionString { get;  }
        public static string DefaultStatsConnectionString { get; }
        public static string Server { get => Get("common", "SERVER", string.Empty); }
        /// <summary>
        /// Stored text such as "1", "0" or "true" is read through Convert, and a missing row or
        /// unreadable value gives false.
        /// </summary>
        public static bool ServerUsesHttps { get => Get("common", "HTTPS", false); }
        public static bool IgnoreSslErrors { get => Get("common", "IGNORE_SSL_ERRORS", false); }
        public static string Proxy { get => Get("common", "PROXY", string.Empty); }
        public static string ProxyUser { get => Get("common", "PROXY_USER", string.Empty); }
        public static string ProxyPassword { get => Get("common", "PROXY_PASS", string.Empty); }
        // same as the preceding properties but with a different name
        public static string WebProxy { get => Get("common", "PROXY", string.Empty); }
        public static string WebProxyUser { get => Get("common", "PROXY_USER", string.Empty); }
        public static string WebProxyPassword { get => Get("common", "PROXY_PASS", string.Empty); }

        /// <summary>
        /// Looks up one row by module and key and converts Value, or DefaultValue when Value is
        /// null. Returns defaultValue when the row is missing, both columns are null, more than one
        /// row matches, the query fails or conversion throws. For example, common/HTTPS stored as
        /// "1" with T bool gives true, while "yes" returns defaultValue because Convert.ToBoolean
        /// throws.
        /// </summary>
        public static T Get<T>(string moduleKey, string key, T defaultValue) where T : IConvertible
        {
            try
            {
                Setting s;
                lock (Locker)
                {
                    s = db.Settings.SingleOrDefault(x => x.ModuleKey == moduleKey && x.Key == key);
                }
                var rawValue = s?.Value ?? s?.DefaultValue;

                if (rawValue == null)
                {
                    return defaultValue;
                }

                return Convert<T>(rawValue);
            }
            catch
            {
                return defaultValue;
            }
        }


        /// <summary>
        /// Maps every key of one module to Value, or to DefaultValue when Value is null, so the
        /// result may hold null values. Key lookup is case-sensitive. Any failure yields an empty
        /// dictionary rather than an exception.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetByModule(string moduleKey)
        {
            try
            {
                ImmutableDictionary<string, string> res;
                lock (Locker)
                {
                     res = db.Settings.Where(x => x.ModuleKey == moduleKey).ToImmutableDictionary(x => x.Key, x => {
                         return x.Value ?? x.DefaultValue;
                    }) ;
                }

                return res;
            }
            catch
            {
                return ImmutableDictionary<string, string>.Empty;
            }
        }


        
        /// <summary>
        /// Enums parse by name or number, ignoring case. Booleans accept "1" and "0" before falling
        /// back to Convert.ToBoolean, which takes "true" or "false" in any case. Numbers and dates
        /// use the invariant culture, so "1.5" reads as a double whatever the machine's locale. A
        /// TypeCode with no case below, such as Object or DBNull, throws
        /// ArgumentOutOfRangeException, which Get turns into its default.
        /// </summary>
        internal static T Convert<T>(string value) where T : IConvertible
        {
            var type = typeof(T);

            if (type.IsEnum)
            {
                return (T)Enum.Parse(type, value, true);
            }

            return System.Type.GetTypeCode(typeof(T)) switch
            {
                TypeCode.Boolean => string.Equals(value, "1")
                    ? (T)(object)true
                    : string.Equals(value, "0")
                        ? (T)(object)false
                        : (T)(object)System.Convert.ToBoolean(value,
                            CultureInfo.InvariantCulture),
                TypeCode.Byte => (T)(object)System.Convert.ToByte(value, CultureInfo.InvariantCulture),
                TypeCode.Char => (T)(object)System.Convert.ToChar(value, CultureInfo.InvariantCulture),
                TypeCode.DateTime => (T)(object)System.Convert.ToDateTime(value, CultureInfo.InvariantCulture),
                TypeCode.Decimal => (T)(object)System.Convert.ToDecimal(value, CultureInfo.InvariantCulture),
                TypeCode.Double => (T)(object)System.Convert.ToDouble(value, CultureInfo.InvariantCulture),
                TypeCode.Int16 => (T)(object)System.Convert.ToInt16(value, CultureInfo.InvariantCulture),
                TypeCode.Int32 => (T)(object)System.Convert.ToInt32(value, CultureInfo.InvariantCulture),
                TypeCode.Int64 => (T)(object)System.Convert.ToInt64(value, CultureInfo.InvariantCulture),
                TypeCode.SByte => (T)(object)System.Convert.ToSByte(value, CultureInfo.InvariantCulture),
                TypeCode.Single => (T)(object)System.Convert.ToSingle(value, CultureInfo.InvariantCulture),
                TypeCode.String => (T)(object)value,
                TypeCode.UInt16 => (T)(object)System.Convert.ToUInt16(value, CultureInfo.InvariantCulture),
                TypeCode.UInt32 => (T)(object)System.Convert.ToUInt32(value, CultureInfo.InvariantCulture),
                TypeCode.UInt64 => (T)(object)System.Convert.ToUInt64(value, CultureInfo.InvariantCulture),
                _ => throw new ArgumentOutOfRangeException(),
            };
        }


        /// <summary>
        /// Module, key and value triple used to seed the database in InitInMemoryTestDb.
        /// </summary>
        public class ConfigValue
        {
            public ConfigValue(string module, string key, string value)
            {
                this.Module = module;
                this.Key = key;
                this.Value = value;
            }

            public string Module { get; }
            public string Key { get; }
            public string Value { get; }
        }
    }
}
