namespace SCM.WMS7.DTO.Edit
{
    public class EquipmentGpsEditDTO
    {
        public string GPS_GID { get; set; }
        public string GUID { get; set; }
    }
}
