/*
 * Counts shipping orders at each stage for a summary dashboard, with separate urgent counts for
 * shipped and waiting orders; each count is an int that defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryWarehouseTaskSummaryDashBoardDTO
    {
        public int PICKED_ORDER_COUNT { get; set; }
        public int SHIPPED_ORDER_COUNT { get; set; }
        public int URGENT_ORDER_SHIPPED_ORDER_COUNT { get; set; }
        public int URGENT_ORDER_WAITING_SHIPPING_ORDER_COUNT { get; set; }
        public int WAITING_PICKING_ORDER_COUNT { get; set; }
        public int WAITING_SHIPPING_ORDER_COUNT { get; set; }
    }
}
