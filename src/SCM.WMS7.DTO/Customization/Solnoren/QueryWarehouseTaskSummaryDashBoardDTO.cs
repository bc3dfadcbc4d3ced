using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryWarehouseTaskSummaryDashBoardDTO
    {
        public string PICKED_ORDER_COUNT { get; set; }
        public string SHIPPED_ORDER_COUNT { get; set; }
        public string URGENT_ORDER_SHIPPED_ORDER_COUNT { get; set; }
        public string URGENT_ORDER_WAITING_SHIPPING_ORDER_COUNT { get; set; }
        public string WAITING_PICKING_ORDER_COUNT { get; set; }
        public string WAITING_SHIPPING_ORDER_COUNT { get; set; }
    }
}
