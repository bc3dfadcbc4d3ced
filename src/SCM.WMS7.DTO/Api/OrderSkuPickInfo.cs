/*
 * Links an order id, a SKU id and a location string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderSkuPickInfo
    {
        public string Loc { get; set; }
        public string OrderId { get; set; }
        public string SkuId { get; set; }
    }
}
