/*
 * Edits one maintenance order line: item, quantity and status, with the inventory rows it touches
 * in InvData. LINE_ID is nullable, while the status code is required.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class EditMaintenanceOrderDetailDTO
    {
        public List<MaintenanceOrderInvDataDTO> InvData { get; set; }
        public decimal? LINE_ID { get; set; }
        public string MAINTENANCE_ITEM { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public decimal? MAINTENANCE_QTY { get; set; }
    }
}
