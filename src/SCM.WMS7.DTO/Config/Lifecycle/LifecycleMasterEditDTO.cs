/*
 * Holds entity type, process id and UUID strings; NUMBER_OF_REPETITIONS is also text, not a
 * number.
 */
namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class LifecycleMasterEditDTO
    {
        public string ENTITY_TYPE { get; set; }
        public string NUMBER_OF_REPETITIONS { get; set; }
        public string PROCESS_ID { get; set; }
        public string UUID { get; set; }
    }
}
