using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MaintenanceTrackingDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TRACKING_ID { get; set; }
        public decimal? TRACKING_QTY { get; set; }
    }
}
