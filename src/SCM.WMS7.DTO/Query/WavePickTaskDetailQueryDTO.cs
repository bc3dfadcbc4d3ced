using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePickTaskDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public List<string> GUIDList { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_LOC { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_UDF5 { get; set; }
        public string TASK_ID { get; set; }
        public string UOM_ID { get; set; }
        public List<string> WAVE_PICK_TASK_IDList { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
    }
}
