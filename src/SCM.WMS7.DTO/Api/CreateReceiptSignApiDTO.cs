/*
 * Carries a receipt sign request: receipt and history ids, an optional date, the sign detail in
 * SingData, and a quantity that defaults to 0.
 */
using SCM.WMS7.DTO.Edit;
using System;
namespace SCM.WMS7.DTO.Api
{
    public class CreateReceiptSignApiDTO
    {
        public string RECEIPT_HISTORY_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public decimal SIGN_QTY { get; set; }
        public ReceiptSignDetailEditDTO SingData { get; set; }
    }
}
