using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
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
    }
}
