using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The receipt_sign_detail row as the UI edits and lists it (registered against receipt_sign_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReceiptSignDetailQueryDTO
    {
        public string GUID { get; set; }
        public string RECEIPT_HISTORY_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public string SIGN_NUM { get; set; }
        public decimal SIGN_QTY { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
