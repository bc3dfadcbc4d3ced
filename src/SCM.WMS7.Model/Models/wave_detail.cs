/*
 * Maps each row of the wave_detail table to one object. The key is WAVE_ID and LINE_ID together,
 * so a context tracks at most one instance for each pair. The class is partial, so other
 * declarations may add members to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WAVE_ID), nameof(LINE_ID))]
    [Table("wave_detail")]
    public partial class wave_detail
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        /// This is the second part of the key. Within one WAVE_ID, rows differ only by this value,
        /// so two lines of a wave with the same LINE_ID collide when tracked or saved.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string SEEDING_WALL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string WD_UDF1 { get; set; }
        public string WH_ID { get; set; }
    }
}
