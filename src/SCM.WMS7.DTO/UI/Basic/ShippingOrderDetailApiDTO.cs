using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ShippingOrderDetailApiDTO
    {
        public string EXTERNAL_LINE_ID { get; set; }
    }
}
