namespace SCM.WMS7.DTO.Edit
{
    public class EquipmentManagementEditDTO
    {
        public string EQUIPMENT_CODE { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public string CONSTRAINTS_ID { get; set; }
    }
}
