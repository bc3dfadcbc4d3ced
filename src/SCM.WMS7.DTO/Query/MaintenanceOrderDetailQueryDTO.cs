using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MaintenanceOrderDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
    }
}
