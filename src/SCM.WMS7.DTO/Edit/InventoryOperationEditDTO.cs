/*
 * Holds one inventory operation record: the inventory and warehouse it touched, who ran it and
 * when, and its type, status, parameter text and log text, all as settable properties with no
 * logic.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InventoryOperationEditDTO
    {
        public string INVENTORY_ID { get; set; }
        public DateTime? OPERATION_DATE { get; set; }
        public string OPERATION_ID { get; set; }
        public string OPERATION_LOG { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_PAR { get; set; }
        public string OPERATION_STATUS { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string OPERATION_USER { get; set; }
        public string OPERATION_USER_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
