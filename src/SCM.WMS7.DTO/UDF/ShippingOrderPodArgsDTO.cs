/*
 * Carries the arguments for one order line, matched by external order id and line id; the sign
 * date and line id may be null, and signQty is a string, not a number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UDF
{
    public class ShippingOrderPodArgsDTO
    {
        public string batchNo { get; set; }
        public decimal? externalLineId { get; set; }
        public string externalOrderId { get; set; }
        public string isQp { get; set; }
        public string reason { get; set; }
        public DateTime? signDate { get; set; }
        public string signQty { get; set; }
        public string skuId { get; set; }
        public string soUdf26 { get; set; }
    }
}
