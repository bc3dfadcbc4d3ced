/*
 * Holds one equipment GPS entry: ids, name, level name and storage level, all strings.
 */
namespace SCM.WMS7.DTO.Query
{
    public class EquipmentGpsQueryDTO
    {
        public string GPS_GID { get; set; }
        public string GPS_ID { get; set; }
        public string GPS_NAME { get; set; }
        public string GUID { get; set; }
        public string LEVEL_NAME { get; set; }
        public string STORAGE_LEVEL { get; set; }
    }
}
