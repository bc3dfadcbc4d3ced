using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A stock-by-lot row filled from vinv_lot (BaseInfoService: Map{List{vinv_lot}, List{VInvLotQueryDTO2}}): it carries the view's columns.</summary>
    public class VInvLotQueryDTO2
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
