/*
 * Maps the key, module, value and default value columns of the settings table, and ignores the
 * other columns that ConfigDb.CreateSqlStatement creates.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Peltara.Framework.QtPlayer.Entities
{
    [Table("settings")]
    internal class Setting : IFluentMapping<Setting>
    {
        public string DefaultValue { get; set; }
        public string Key { get; set; }
        public string ModuleKey { get; set; }
        public string Value { get; set; }

        void IFluentMapping<Setting>.ConfigureEntity(EntityTypeBuilder<Setting> config)
        {
            // The composite key mirrors PRIMARY KEY(key, moduleKey), so a key is unique only
            // within its module.
            config.HasKey(x => new { x.Key, x.ModuleKey });
        }
    }
}
