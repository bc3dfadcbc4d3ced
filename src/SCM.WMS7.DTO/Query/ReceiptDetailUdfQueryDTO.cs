using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReceiptDetailUdfQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
