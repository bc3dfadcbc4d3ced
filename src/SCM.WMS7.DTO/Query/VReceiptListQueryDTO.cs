using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VReceiptListQueryDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
    }
}
