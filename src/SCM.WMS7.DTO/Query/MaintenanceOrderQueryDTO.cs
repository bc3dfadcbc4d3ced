using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MaintenanceOrderQueryDTO
    {
        public DateTime? MAINTENANCE_DATE { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
    }
}
