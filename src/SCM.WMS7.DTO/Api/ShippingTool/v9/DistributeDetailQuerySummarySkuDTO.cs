/*
 * Summarises distribution for one SKU with its pack, unit, status text and the LPNs involved.
 * DISTRIBUTED_QTY is non-nullable and defaults to 0, while ORDER_QTY and PACK_QTY may be null.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.ShippingTool.v9
{
    public class DistributeDetailQuerySummarySkuDTO
    {
        public decimal DISTRIBUTED_QTY { get; set; }
        public string DISTRIBUTE_STATUS_DESC { get; set; }
        public List<string> LPN_IDs { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
    }
}
