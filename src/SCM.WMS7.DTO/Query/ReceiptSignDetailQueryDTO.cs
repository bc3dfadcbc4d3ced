using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The receipt_sign_detail row as the UI edits and lists it (registered against receipt_sign_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReceiptSignDetailQueryDTO
    {
        public string RECEIPT_HISTORY_GUID { get; set; }
        public int SIGN_QTY { get; set; }
    }
}
