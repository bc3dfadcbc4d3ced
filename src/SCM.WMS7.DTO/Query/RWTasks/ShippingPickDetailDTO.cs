using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class ShippingPickDetailDTO
    {
        public string LOC { get; set; }
        public string PICK_TASK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string STOCK_PICK_ID { get; set; }
        public decimal STOCK_PICK_QTY { get; set; }
    }
}
