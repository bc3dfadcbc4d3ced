using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A wave's order: ShippingService.SearchWaveDetails and ShippingWaveService answer v_wave_detail_list rows as this DTO (GetQueryModeList&lt;v_wave_detail_list, WaveDetailQueryDTO&gt;) and OutboundInfoService maps wave_detail rows onto it, so it carries their columns.</summary>
    public class WaveDetailQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
        public decimal? PRINT_WAYBILL_COUNT { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string OWNER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public int ORDER_STATUS_SC { get; set; }
        public decimal TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_STOCKUP_QTY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string SEEDING_WALL_NO { get; set; }
        public string WD_UDF1 { get; set; }
        public string WH_ID { get; set; }
    }
}
