using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The device_interactive_task_resp row as the UI edits and lists it (registered against device_interactive_task_resp with AddModelDto in RegisterOraModel).
    /// </summary>
    public class DeviceInterActiveTaskRespQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public int EXECUTE_STATUS { get; set; }
        public decimal LINE_ID { get; set; }
        public string RESPONSE_MESSAGE { get; set; }
    }
}
