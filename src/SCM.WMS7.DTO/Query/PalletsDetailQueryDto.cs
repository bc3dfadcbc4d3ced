using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The receipt_pallets_detail row as the UI edits and lists it (registered against receipt_pallets_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class PalletsDetailQueryDto
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string GUID { get; set; }
        public string LPN_CODE { get; set; }
        public string LPN_NAME { get; set; }
        public decimal PALLET_QTY { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
