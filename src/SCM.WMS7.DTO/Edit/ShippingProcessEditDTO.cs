using SCM.WMS7.DTO.Other;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingProcessEditDTO
    {
        public string IS_ORDER_STOCKUP { get; set; }
        public string IS_ORDER_WAVE { get; set; }
        public string IS_ORDER_WAVE_AFTER_ALLOCATE { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_OPERATION_FLOW { get; set; }
        public List<StatusBar> ShippingStatusList { get; set; }
        public string WH_ID { get; set; }
    }
}
