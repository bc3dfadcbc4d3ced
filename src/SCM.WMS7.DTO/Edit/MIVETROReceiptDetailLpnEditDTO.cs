using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MIVETROReceiptDetailLpnEditDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string LPN_ID { get; set; }
    }
}
