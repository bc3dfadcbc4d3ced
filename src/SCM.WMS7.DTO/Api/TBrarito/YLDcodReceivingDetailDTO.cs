/*
 * Lists one receiving detail for a SKU on a receipt: a nullable quantity, produce and expire
 * dates, and a SKU property string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.TBrarito
{
    public class YLDcodReceivingDetailDTO
    {
        public DateTime? ExpireDate { get; set; }
        public DateTime? ProduceDate { get; set; }
        public decimal? Qty { get; set; }
        public string ReceiptId { get; set; }
        public string SkuId { get; set; }
        public string SkuProperty { get; set; }
    }
}
