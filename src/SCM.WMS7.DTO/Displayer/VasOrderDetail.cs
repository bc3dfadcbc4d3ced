using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Displayer
{
    /// <summary>An order line as only VasOrderService.22 (out of the build) reads it (_repo.Query&lt;VasOrderDetail&gt; by VAS_ORDER_ID); nothing in the build maps or fills it.</summary>
    public class VasOrderDetail
    {
        public string VAS_ORDER_ID { get; set; }
    }
}
