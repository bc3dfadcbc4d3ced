/*
 * Identifies a device task by equipment code, order id and external order id.
 */
namespace SCM.WMS7.DTO.Other
{
    public class DeviceLpnTaskDTO
    {
        public string EQUIPMENT_CODE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string ORDER_ID { get; set; }
    }
}
