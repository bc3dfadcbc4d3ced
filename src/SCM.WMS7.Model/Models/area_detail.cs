/*
 * Maps the area_detail table for Entity Framework Core. The key is AREA_ID plus LINE_ID, so one
 * AREA_ID can appear on several rows with different LINE_ID values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table area_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(AREA_ID), nameof(LINE_ID))]
    [Table("area_detail")]
    public partial class area_detail
    {
        public string AREA_ID { get; set; }
        /// <summary>
        /// This key part is a decimal, so key lookups must pass a decimal.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
        public string ZONE_NAME { get; set; }
    }
}
