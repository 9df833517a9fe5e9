/*
 * EF Core context for the notification table. CreateNotificationAsync reuses the open (unhandled)
 * notification with the same module, event code and parameter instead of adding another, and
 * SolveNotificationAsync marks that notification handled. After that, the next report of the same
 * event starts a new row. CreateInMemoryDb builds a context on a caller-owned in-memory SQLite
 * connection.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Peltara.Framework.EFCore;
using Peltara.Framework.QtPlayer.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Peltara.Framework.QtPlayer
{

    public class GnsDb : AbstractGfContext
    {
        public const string InMemoryConnectionString = "DataSource=:memory:";
        private const string CreateSqlStatement = "CREATE TABLE notification (_ID INTEGER PRIMARY KEY, module INTEGER, eventCode INTEGER, eventParameter TEXT, severity INTEGER, eventValues TEXT, tableId INTEGER, guid TEXT, createDateUtc TEXT, modifiedDateUtc TEXT, handled INTEGER, sent INTEGER)";

        public GnsDb(DbContextOptions<GnsDb> options) : base(options)
        {
        }

        /// <summary>
        /// Tables are created only when this call opens the connection, and an already open
        /// connection is assumed to hold them.
        /// </summary>
        public static GnsDb CreateInMemoryDb(SqliteConnection con)
        {
            if (!string.Equals(con.ConnectionString, InMemoryConnectionString, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception($"Connection string must be '{InMemoryConnectionString}'");
            }
            var mustOpen = con.State != ConnectionState.Open;
            var options = new DbContextOptionsBuilder<GnsDb>().UseSqlite(con).Options;
            var db = new GnsDb(options);
            if (mustOpen)
            {
                con.Open();
                db.Database.ExecuteSqlCommand(CreateSqlStatement);
            }

            return db;
        }

        public DbSet<Notification> Notifications { get; set; }

        /// <summary>
        /// Converts both enums to their integer values, so the enum numbers are what gets stored
        /// and matched.
        /// </summary>
        public Task CreateNotificationAsync(Enum module, Enum code, string parameter, Severity severity, object eventValues, int? tableId = null)
        {
            return CreateNotificationAsync(Convert.ToInt32(module), Convert.ToInt32(code), parameter, severity, eventValues, tableId); 
        }

        
        /// <summary>
        /// When no open match exists, a new row gets a fresh creation time, a new Guid and Sent set
        /// to false. In either case, severity, modified time and event values (serialized to JSON)
        /// are overwritten and saved. An existing row keeps its creation time, Guid and Sent flag.
        /// More than one open match makes SingleOrDefaultAsync throw.
        /// </summary>
        public async Task<Notification> CreateNotificationAsync(int module, int code, string parameter, Severity severity,
                object eventValues, int? tableId = null)
        {
            var existing = await Notifications.SingleOrDefaultAsync(x => x.Module == module && x.EventCode == code && x.EventParameter == parameter && x.Handled == false);
            if (existing == null)
            {
                existing = new Notification
                {
                    CreateDateUtc = DateTime.UtcNow,
                    ModifiedDateUtc = DateTime.UtcNow,
                    EventCode = code,
                    Module = module,
                    EventParameter = parameter,
                    TableId = tableId,
                    Handled = false,
                    Guid = System.Guid.NewGuid(),
                    Severity = (int)severity,
                    Sent = false
                };
                Notifications.Add(existing);
            }

            existing.ModifiedDateUtc = DateTime.UtcNow;
            existing.Severity = (int)severity;
            existing.EventValues = JsonConvert.SerializeObject(eventValues);
            await SaveChangesAsync();
            return existing;
        }

        /// <summary>
        /// Closes the open notification for this module, code and parameter, and returns null when
        /// there is none. Sent is reset to false so the row counts as unsent again.
        /// </summary>
        public async Task<Notification> SolveNotificationAsync(int module, int code, string parameter)
        {
            var existing = await Notifications.SingleOrDefaultAsync(x => x.Module == module && x.EventCode == code && x.EventParameter == parameter && x.Handled == false);
            if (existing == null)
            {
                return null;
            }
            existing.ModifiedDateUtc = DateTime.UtcNow;
            existing.Handled = true;
            existing.Sent = false;
            await SaveChangesAsync();
            return existing;
        }

        /// <summary>
        /// Stored as these integers in Notification.Severity.
        /// </summary>
        public enum Severity
        {
            Error = 0,
            Warning = 10,
            Info = 20,
            Todo = 30
        }
    }

}
