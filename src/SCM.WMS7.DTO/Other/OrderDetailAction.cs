using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OrderDetailAction
    {
        public string Header { get; set; }
        public decimal? LineId { get; set; }
        public List<decimal> LineIds { get; set; }
        public string OrderId { get; set; }
        public string PickCancelDatas { get; set; }
        public string ShippingCanceled { get; set; }
    }
}
