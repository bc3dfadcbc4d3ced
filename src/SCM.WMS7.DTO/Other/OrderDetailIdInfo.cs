/*
 * Pairs an order id with a nullable line id, in column-style names.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OrderDetailIdInfo
    {
        public decimal? LINE_ID { get; set; }
        public string ORDER_ID { get; set; }
    }
}
