/*
 * Maps handlabel_order rows through EF Core, one per HANDLABEL_ID, with size and weight figures as
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table handlabel_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(HANDLABEL_ID))]
    [Table("handlabel_order")]
    public partial class handlabel_order
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string HANDLABEL_ID { get; set; }
        public string HANDLABEL_STATUS { get; set; }
        public string HEAPPLATE_BY { get; set; }
        public DateTime? HEAPPLATE_DATE { get; set; }
        /// <summary>
        /// HEIGHT, LENGTH, WIDTH, VOLUME and WEIGHT are nullable and stay null until set.
        /// </summary>
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        /// <summary>
        /// Non-nullable, like THEORY_WEIGHT, so a new object saves 0 unless set.
        /// </summary>
        public decimal PRINT_NUMBER { get; set; }
        public decimal THEORY_WEIGHT { get; set; }
        /// <summary>
        /// Nullable, unlike TOTAL_PACKAGE_COUNT in handover_order.
        /// </summary>
        public decimal? TOTAL_PACKAGE_COUNT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VOLUME { get; set; }
        public decimal? WEIGHT { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
