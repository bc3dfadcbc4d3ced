/*
 * Holds a work group's ID and name as query criteria.
 */
namespace SCM.WMS7.DTO.Query
{
    public class WorkGroupQueryDTO
    {
        public string WORK_GROUP_ID { get; set; }
        public string WORK_GROUP_NAME { get; set; }
    }
}
