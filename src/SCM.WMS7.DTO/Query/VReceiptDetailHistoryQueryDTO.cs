using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_receipt_detail_history row as the UI edits and lists it (registered against v_receipt_detail_history with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VReceiptDetailHistoryQueryDTO
    {
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
    }
}
