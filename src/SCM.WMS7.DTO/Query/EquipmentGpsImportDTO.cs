namespace SCM.WMS7.DTO.Query
{
    public class EquipmentGpsImportDTO
    {
        public string GPS_ID { get; set; }
        public string LEVEL_NAME { get; set; }
        public string STORAGE_LEVEL { get; set; }
    }
}
