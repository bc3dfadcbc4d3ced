/*
 * Pairs a shipping order id with a wave id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Manage
{
    public class ShippingOrderCarrierByWaveInfo
    {
        public string ShippingOrderId { get; set; }
        public string WaveId { get; set; }
    }
}
