/*
 * Maps one row of the playtime table, and ConfigureEntity converts its text and integer columns to
 * .NET types.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Peltara.Framework.EFCore.Interfaces;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Peltara.Framework.QtPlayer.Entities
{
    [Table("playtime")]
    public class Playtime : IFluentMapping<Playtime>
    {
        [Key]
        [Column("_ID")]
        public int Id { get; set; }

        [Column("screennr")]
        public int ScreenNr { get; set; }

        [Column("spotid")]
        public int SpotId { get; set; }

        [Column("playtime")]
        public DateTime PlayTime { get; set; }

        [Column("content")]
        public string Content { get; set; }

        [Column("success")]
        public bool Success { get; set; }

        [Column("sent")]
        public SentState Sent { get; set; }

        public void ConfigureEntity(EntityTypeBuilder<Playtime> config)
        {
            // PlayTime is stored as text to the second, so sub-second parts are lost on save.
            // Success is stored as 1 or 0, and any other stored number reads as false. Sent is
            // stored as the integer of SentState.
            config.Property(x => x.PlayTime).HasConversion(y => y.ToString("yyyy-MM-ddTHH:mm:ss"), y => DateTime.Parse(y));
            config.Property(x => x.Success).HasConversion(y => y ? 1 : 0, y => y == 1 ? true : false);
            config.Property(x => x.Sent).HasConversion(y => (int) y, y => (SentState) y);
        }

        /// <summary>
        /// Stored as 0, 1 and 2, so changing these numbers changes the meaning of existing rows.
        /// </summary>
        public enum SentState
        {
            NotSent = 0,
            BeingProcessed = 1,
            Sent = 2
        }
    }
}
