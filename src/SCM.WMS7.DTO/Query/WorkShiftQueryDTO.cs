/*
 * Holds a work shift's ID and name as query criteria.
 */
namespace SCM.WMS7.DTO.Query
{
    public class WorkShiftQueryDTO
    {
        public string WORK_SHIFT_ID { get; set; }
        public string WORK_SHIFT_NAME { get; set; }
    }
}
