/*
 * Totals one SKU per shipping container; here SCONTAINER_QTY is a nullable int, unlike the decimal
 * used in the SKU query DTO.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerDetailSummarySkuDTO
    {
        public string OWNER_ID { get; set; }
        public int? SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
