using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInvLotLocLpnCaseQueryDTO
    {
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public string INV_WARNING_CODE { get; set; }
        public string INV_WARNING_STATUS { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal TAKEUP_QTY { get; set; }
        public string UOM_NAME { get; set; }
        public string FIFO { get; set; }
        public string LOT_ATT01 { get; set; }
    }
}
