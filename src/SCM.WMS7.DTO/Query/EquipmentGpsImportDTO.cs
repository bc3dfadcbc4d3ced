/*
 * Holds one GPS id with its level name and storage level, declared in the SCM.WMS7.DTO.Edit
 * namespace.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Edit
{
    public class EquipmentGpsImportDTO
    {
        public string GPS_ID { get; set; }
        public string LEVEL_NAME { get; set; }
        public string STORAGE_LEVEL { get; set; }
    }
}
