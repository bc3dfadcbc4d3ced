/*
 * Stock-up request for one device interactive task: task type, LPN, container LPN and converge
 * location, all strings.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Request
{
    public class DeviceTaskStockUpRequestDTO
    {
        public string CONTAINER_LPN_NO { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LPN_NO { get; set; }
        public string TASK_TYPE { get; set; }
    }
}
