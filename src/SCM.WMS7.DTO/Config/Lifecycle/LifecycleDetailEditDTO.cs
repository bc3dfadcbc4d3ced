/*
 * One lifecycle detail edit, made of CHG_TYPE, PROCESS_ID, STATUS and UUID, all plain strings.
 */
namespace SCM.WMS7.DTO.Config.Lifecycle
{
    public class LifecycleDetailEditDTO
    {
        public string CHG_TYPE { get; set; }
        public string PROCESS_ID { get; set; }
        public string STATUS { get; set; }
        public string UUID { get; set; }
    }
}
