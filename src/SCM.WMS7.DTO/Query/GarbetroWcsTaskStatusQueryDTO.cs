/*
 * Pairs a task value with the user who updates its status.
 */
namespace SCM.WMS7.DTO.Query
{
    public class GarbetroWcsTaskStatusQueryDTO
    {
        public string Task { get; set; }
        public string UpdatedBy { get; set; }
    }
}
