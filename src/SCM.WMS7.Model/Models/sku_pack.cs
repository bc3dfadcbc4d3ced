/*
 * Maps the packs linked to a SKU, keyed by OWNER_ID, SKU_ID and PACK_ID, so a pack appears once
 * per owner and SKU. IS_IN_DEFAULT and IS_OT_DEFAULT are strings, and the key does not stop
 * several rows of one SKU from carrying the same flag value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_pack: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID), nameof(PACK_ID))]
    [Table("sku_pack")]
    public partial class sku_pack
    {
        public string IS_IN_DEFAULT { get; set; }
        public string IS_OT_DEFAULT { get; set; }
        public string MASTER_DATA_FROM { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
