using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReceiptProcessEditDTO
    {
        public string MapData { get; set; }
        public string RECEIPT_ID { get; set; }
        public List<object> ReceiptStatusList { get; set; }
        public string WH_ID { get; set; }
    }
}
