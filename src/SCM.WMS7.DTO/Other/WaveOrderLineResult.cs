/*
 * One order line in a wave result, with its ids, number and quantity as strings and a nested list
 * of SKU results.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveOrderLineResult
    {
        public string Num { get; set; }
        public string QTY { get; set; }
        public string ShippingOrderID { get; set; }
        public string orderid { get; set; }
        public string orderver { get; set; }
        public List<WaveSkusResult> waveSkus { get; set; }
    }
}
