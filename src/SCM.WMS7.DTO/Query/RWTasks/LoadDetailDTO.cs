/*
 * Pairs a task and its type with the source and target LPN ids.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public class LoadDetailDTO
    {
        public string FROM_LPN { get; set; }
        public string TASK_ID { get; set; }
        public string TASK_TYPE { get; set; }
        public string TO_LPN { get; set; }
    }
}
