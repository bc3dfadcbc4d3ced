using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class VWavePickTaskDetailList
    {
        public decimal? PICKED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string GUID { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF2 { get; set; }
    }
}
