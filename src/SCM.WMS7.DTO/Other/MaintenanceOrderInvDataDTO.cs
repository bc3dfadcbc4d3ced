using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class MaintenanceOrderInvDataDTO
    {
        public string AREA_ID { get; set; }
        public string LOC_GROUP { get; set; }
        public string ZONE_ID { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
    }
}
