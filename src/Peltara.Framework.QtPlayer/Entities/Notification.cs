/*
 * One row of the notification table that GnsDb writes and updates; properties map to columns by
 * name, except Id, which maps to _ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltara.Framework.QtPlayer.Entities
{
    [Table("notification")]
    public class Notification
    {
        public DateTime CreateDateUtc { get; set; }
        public int EventCode { get; set; }
        public string EventParameter { get; set; }
        /// <summary>
        /// JSON text that GnsDb serializes from the caller's event values.
        /// </summary>
        public string EventValues { get; set; }
        public Guid Guid { get; set; }
        public bool Handled { get; set; }
        [Column("_ID")]
        [Key]
        public int Id { get; set; }
        public DateTime? ModifiedDateUtc { get; set; }
        public int Module { get; set; }
        public bool Sent { get; set; }
        /// <summary>
        /// Integer value of GnsDb.Severity.
        /// </summary>
        public int Severity { get; set; }
        public int? TableId { get; set; }
    }
}
