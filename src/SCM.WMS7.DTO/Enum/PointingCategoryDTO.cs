/*
 * Two string properties, both null until assigned, with no checks on their values.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class PointingCategoryDTO
    {
        public string GRID_PORT_AREA_ID { get; set; }
        public string GRID_PORT_ZONE_ID { get; set; }
    }
}
