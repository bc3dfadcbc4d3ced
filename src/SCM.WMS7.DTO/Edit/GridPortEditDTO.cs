/*
 * Holds one grid port with its type, area, zone, sort order, related equipment code, status and
 * the order filters that belong to it.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.DTO.Edit
{
    public class GridPortEditDTO
    {
        public string GRID_PORT_ID { get; set; }
        public string GRID_PORT_TYPE { get; set; }
        public string GUID { get; set; }
        public string RELATED_EQUIPMENT_CODE { get; set; }
        /// <summary>
        /// STATUS is an int that reads 0 when unset, unlike the IS_ACTIVE flag string.
        /// </summary>
        public int STATUS { get; set; }
        /// <summary>
        /// This list is null until assigned, and each filter in it repeats GRID_PORT_ID.
        /// </summary>
        public List<GridPortOrderFilterEditDTO> grid_port_order_filter { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GRID_PORT_AREA_ID { get; set; }
        public decimal? GRID_PORT_SORT { get; set; }
        public string GRID_PORT_UDF1 { get; set; }
        public string GRID_PORT_ZONE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OPERATION_ORDER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
