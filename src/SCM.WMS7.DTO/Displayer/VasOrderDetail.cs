using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Displayer
{
    public class VasOrderDetail
    {
        public string VAS_ORDER_ID { get; set; }
    }
}
