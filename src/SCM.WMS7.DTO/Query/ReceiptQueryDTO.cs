using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptQueryDTO
    {
        public string IS_RECEIPT_ARRIVAL { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_STATUS_CODE { get; set; }
        public string RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_TYPE_CODE { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string R_UDF1 { get; set; }
        public string R_UDF13 { get; set; }
        public string R_UDF2 { get; set; }
        public decimal SKU_COUNT { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? END_TIME { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? START_TIME { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
    }
}
