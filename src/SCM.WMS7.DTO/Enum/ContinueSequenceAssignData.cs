/*
 * A plain data holder; both ints start at 0 and GRID_PORT_ID at null until set.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class ContinueSequenceAssignData
    {
        public int AVAILABLE_NUM { get; set; }
        public int AssignNum { get; set; }
        public string GRID_PORT_ID { get; set; }
    }
}
