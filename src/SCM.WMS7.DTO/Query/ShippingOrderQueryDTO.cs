using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderQueryDTO
    {
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public decimal COMPLETED_SKU_COUNT { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string DOOR { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string IS_EDI_SYNC_T { get; set; }
        public decimal? LINE_COUNT { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string ORDER_STATUS_DESC { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_DESC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OUTBOUND_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRIORITY { get; set; }
        public DateTime? REQUEST_ARRIVAL_DATE { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIP_NAME { get; set; }
        public string SO_UDF3 { get; set; }
        public string SO_UDF35 { get; set; }
        public string SO_UDF6 { get; set; }
        public decimal? TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
        public decimal? TOTAL_STOCKUP_QTY { get; set; }
        public string WAVE_ID { get; set; }
        public List<ShippingOrderDetailQueryDTO> orderdetail { get; set; }
        public string STOP { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string OWNER_NAME { get; set; }
        public string BY_COI_FLAG { get; set; }
    }
}
