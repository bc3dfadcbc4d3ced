/*
 * Per shipping order, whether every detail line was allocated; defaults to false.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderAllocateResult
    {
        public bool IsDetailAllAllocated { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
