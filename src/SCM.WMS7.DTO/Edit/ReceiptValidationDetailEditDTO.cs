using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A receiving validation line as InboundFunction maps it onto receipt_validation_detail: it carries that table's columns.</summary>
    public class ReceiptValidationDetailEditDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string VALIDATION_TYPE { get; set; }
    }
}
