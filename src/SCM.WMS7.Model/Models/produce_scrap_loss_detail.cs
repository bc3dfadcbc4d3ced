/*
 * Maps produce_scrap_loss_detail rows keyed by PRODUCE_SCRAP_ID plus LINE_ID. Each row carries a
 * SKU, lot, location, LPN, case, owner, pack, units of measure and quantities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table produce_scrap_loss_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRODUCE_SCRAP_ID), nameof(LINE_ID))]
    [Table("produce_scrap_loss_detail")]
    public partial class produce_scrap_loss_detail
    {
        public string CASE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// The loss, order, picked and remain quantities are nullable. A sum over them with lifted
        /// operators becomes null if any one is null, e.g. 3 + null is null.
        /// </summary>
        public decimal? LOSS_QTY { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// Non-nullable, unlike the quantities around it, so a NULL here throws when the row is
        /// read.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        public decimal? REMAIN_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
