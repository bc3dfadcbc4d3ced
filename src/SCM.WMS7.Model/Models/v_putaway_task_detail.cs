/*
 * Maps the keyless view v_putaway_task_detail for EF Core as an untracked read shape of six
 * columns matched by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_putaway_task_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_putaway_task_detail")]
    public partial class v_putaway_task_detail
    {
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// decimal?, so a NULL comes back as null rather than zero.
        /// </summary>
        public decimal? PASSAGE { get; set; }
        /// <summary>
        /// Non-nullable int; a NULL in the view throws on read.
        /// </summary>
        public int PT_STATUS_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SUGGEST_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
