/*
 * Maps a tool name, its version and the time that version last changed in the toolinfos table,
 * keyed by tool name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Peltara.Framework.QtPlayer.Entities
{
    [Table("toolinfos")]
    public class ToolInfo : IFluentMapping<ToolInfo>
    {
        [Key]
        [Column("toolName")]
        public string ToolName { get; set; }

        [Column("version")]
        public string Version { get; set; }

        [Column("lastmodified")]
        public DateTime LastModified { get; set; }

        public void ConfigureEntity(EntityTypeBuilder<ToolInfo> config)
        {
            // Stored as text with milliseconds and no offset, so the DateTime kind is not kept on
            // the way back.
            config.Property(x => x.LastModified)
                .HasConversion(y => y.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                    y => DateTime.Parse(y));
        }
    }
}
