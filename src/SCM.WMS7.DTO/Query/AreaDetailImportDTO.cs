/*
 * Area and zone id pair declared in the Edit namespace despite its Query folder, so callers import
 * SCM.WMS7.DTO.Edit.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Edit
{
    public class AreaDetailImportDTO
    {
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
