using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcDetailHistoryEditDTO
    {
        public string CONFIRM_BY { get; set; }
        public string CREATED_BY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string GUID { get; set; }
        public string QC_BY { get; set; }
        public string QC_ID { get; set; }
        public decimal QC_LINE_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REMARK { get; set; }
        public string SKU_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WH_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string UDF1 { get; set; }
        public string UOM_ID { get; set; }
    }
}
