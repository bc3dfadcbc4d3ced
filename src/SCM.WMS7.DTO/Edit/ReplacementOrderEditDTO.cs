using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReplacementOrderEditDTO
    {
        public string LOGISTICS_CENTER { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public int? REPLACEMENT_ORDER_STATUS { get; set; }
    }
}
