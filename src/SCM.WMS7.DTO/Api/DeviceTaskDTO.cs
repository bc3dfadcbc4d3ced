/*
 * Describes a device task header: device and task types, module, order ids, put-away port
 * location, and issue and push modes.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DeviceTaskDTO
    {
        public string DEVICE_TASK_TYPE { get; set; }
        public string DEVICE_TYPE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string MODULE { get; set; }
        public string ORDER_ID { get; set; }
        /// <summary>
        /// PRIORITY is nullable, so a task can be sent without one.
        /// </summary>
        public int? PRIORITY { get; set; }
        public string PUTAWAY_PORT_LOC { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_PUSH_MODE { get; set; }
        public string TASK_TYPE { get; set; }
    }
}
