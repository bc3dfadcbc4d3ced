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
        public string BREAKAGE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        public string PACK_ID { get; set; }
        public int? PACK_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
