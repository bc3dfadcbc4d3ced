using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptUdfEditDTO
    {
        public string RECEIPT_ID { get; set; }
        public string R_REMARK { get; set; }
        public string R_UDF14 { get; set; }
        public string R_UDF19 { get; set; }
        public string R_UDF20 { get; set; }
    }
}
