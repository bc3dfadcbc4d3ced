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
        public int STATUS { get; set; }
        public List<GridPortOrderFilterEditDTO> grid_port_order_filter { get; set; }
    }
}
