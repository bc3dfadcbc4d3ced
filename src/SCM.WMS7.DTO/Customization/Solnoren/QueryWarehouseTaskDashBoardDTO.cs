/*
 * Holds one shipping order row for a task dashboard: status code, status text and row
 * SERIAL_NUMBER.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class QueryWarehouseTaskDashBoardDTO
    {
        public string ORDER_STATUS { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public int SERIAL_NUMBER { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
