/*
 * Records one signing on a receipt: signer, date, sign number and quantity, keyed by a GUID and a
 * receipt history GUID. SIGN_QTY reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptSignDetailEditDTO
    {
        public string GUID { get; set; }
        public string RECEIPT_HISTORY_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public string SIGN_NUM { get; set; }
        public decimal SIGN_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
