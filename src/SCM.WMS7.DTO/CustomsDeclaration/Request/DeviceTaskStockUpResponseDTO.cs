/*
 * Reply for one task and LPN; IS_EMPTY_CASE is an int, not a bool.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Request
{
    public class DeviceTaskStockUpResponseDTO
    {
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public int IS_EMPTY_CASE { get; set; }
        public string LPN_NO { get; set; }
    }
}
