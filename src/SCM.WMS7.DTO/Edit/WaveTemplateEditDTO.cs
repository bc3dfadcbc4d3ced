using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WaveTemplateEditDTO
    {
        public string ASSIGN_LOC_CONVERGE_MODE { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ALLOCATE_WAYBILL { get; set; }
        public string IS_ASSIGN_LOC_CONVERGE { get; set; }
        public string IS_PRINT_ORDERDETAIL { get; set; }
        public string IS_PRINT_ORDERINVOICE { get; set; }
        public string IS_PRINT_WAYBILL { get; set; }
        public string IS_REPLENISHMENT { get; set; }
        public string IS_WAVE_AFTER_ALLOCATE { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
        public decimal? WAVE_MAX_CUSTOMER_COUNT { get; set; }
        public decimal? WAVE_ORDER_MAX_COUNT { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
