using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table vas_pick_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(VAS_PICK_GUID))]
    [Table("vas_pick_detail")]
    public partial class vas_pick_detail
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal CANCEL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public int HANDOVER_STATUS_SC { get; set; }
        public decimal HAVDOVER_QTY { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string KEY_LOT { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STOCKUP_GUID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VASED_QTY { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PICK_GUID { get; set; }
        public decimal VAS_QTY { get; set; }
        public int VAS_STATUS_SC { get; set; }
        public string VPD_UDF1 { get; set; }
        public string WAVE_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
