/*
 * Holds one FILTER_FIELD and FILTER_VALUE pair for the grid port named by GRID_PORT_ID, keyed by
 * GUID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class GridPortOrderFilterEditDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GRID_PORT_ID { get; set; }
        public string GUID { get; set; }
    }
}
