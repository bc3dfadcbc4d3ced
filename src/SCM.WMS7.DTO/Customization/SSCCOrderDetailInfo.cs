/*
 * Summarises one SSCC on an order: an optional SKU count plus total ordered and allocated
 * quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class SSCCOrderDetailInfo
    {
        public int? SKU_COUNT { get; set; }
        public string SSCC { get; set; }
        public decimal TOTAL_ALLOCATED_QTY { get; set; }
        public decimal TOTAL_ORDER_QTY { get; set; }
    }
}
