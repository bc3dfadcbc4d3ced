using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinv_lot row as the UI edits and lists it (registered against vinv_lot with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VInvLotQueryDTO3
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal HOLD_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
    }
}
