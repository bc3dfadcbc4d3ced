/*
 * Pairs a shipping order id with a sequence number and a decimal line count.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveRenturn
    {
        public decimal LINE_COUNT { get; set; }
        public int SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
