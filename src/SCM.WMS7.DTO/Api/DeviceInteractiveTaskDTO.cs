/*
 * Describes a device interactive task: module, operation, order, task type and source, data
 * source, priority and execute count, with UDF settings for the task and for its detail.
 */
namespace SCM.WMS7.DTO.Api
{
    public class DeviceInteractiveTaskDTO
    {
        public string DATE_SOURCE { get; set; }
        public UDFSettingDTO DetailUdf { get; set; }
        /// <summary>
        /// EXECUTE_NUMBER and PRIORITY are non-nullable ints that default to 0, whereas
        /// DeviceInteractiveTaskOptions keeps Priority nullable.
        /// </summary>
        public int EXECUTE_NUMBER { get; set; }
        public bool IsMatchTaskId { get; set; }
        public bool IsUdfLpn { get; set; }
        public string MODULE { get; set; }
        public string OPERATION { get; set; }
        public string ORDER_ID { get; set; }
        public int PRIORITY { get; set; }
        public string TASK_SOURCE { get; set; }
        public string TASK_TYPE { get; set; }
        public string TaskDetailFromInfo { get; set; }
        public UDFSettingDTO Udf { get; set; }
    }
}
