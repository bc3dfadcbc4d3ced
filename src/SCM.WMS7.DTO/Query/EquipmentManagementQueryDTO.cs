namespace SCM.WMS7.DTO.Query
{
    public class EquipmentManagementQueryDTO
    {
        public string DEVICE_TYPE_STYLE { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
    }
}
