/*
 * Describes an AGV carry task: task, warehouse, owner and LPN ids, with AGVstart and AGVend as the
 * two end points.
 */
namespace SCM.WMS7.DTO.Query
{
    public class AGVCarryDTO
    {
        public string AGVend { get; set; }
        public string AGVstart { get; set; }
        public string LpnId { get; set; }
        public string OwnerId { get; set; }
        public string TaskId { get; set; }
        public string WhId { get; set; }
    }
}
