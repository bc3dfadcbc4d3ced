/*
 * Configures one piece of equipment: its identity, type and state, where it works, and its request
 * address and parameter. It also holds the task, exit and constraint rule ids and the position
 * settings it uses. Every field is a string, so no value is checked or typed here.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EquipmentManagementQueryDTO
    {
        public string DEVICE_TYPE_STYLE { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
        public string CONSTRAINTS_ID { get; set; }
        public string DEVICE_LOC { get; set; }
        /// <summary>
        /// DEVICE_REQUEST_ADDRESS and DEVICE_REQUEST_PARAMETER are free strings with no format
        /// enforced here.
        /// </summary>
        public string DEVICE_REQUEST_ADDRESS { get; set; }
        public string DEVICE_REQUEST_PARAMETER { get; set; }
        public string DEVICE_TASK_RULE_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public string EQUIPMENT_RESPONSE_IDFIY { get; set; }
        public string EQUIPMENT_RESPONSE_VALUE { get; set; }
        public string EQUIPMENT_STATE { get; set; }
        public string EXECUTION_AREA { get; set; }
        public string EXECUTION_STORAGE_AREA { get; set; }
        public string EXECUTION_WAY { get; set; }
        public string EXIT_ASSIGN_RULE_ID { get; set; }
        public string MODULE { get; set; }
        public string PASSAGE_ID { get; set; }
        public string PICK_CHOOSE_MODEL { get; set; }
        public string POSITION_ATTRIBUTE { get; set; }
        public string POSITION_GROUP { get; set; }
        public string POSITION_PURPOSE { get; set; }
        public string POSITION_TYPE { get; set; }
        public string TRAY_TYPE { get; set; }
        public string VAS_UDF1 { get; set; }
    }
}
