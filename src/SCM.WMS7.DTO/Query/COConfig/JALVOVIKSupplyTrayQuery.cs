/*
 * Holds a start node, tray code and WMS task id as strings.
 */
namespace SCM.WMS7.DTO.Query.COConfig
{
    public class JALVOVIKSupplyTrayQuery
    {
        public string STARTNODE { get; set; }
        public string TRAYCODE { get; set; }
        public string WMSTASKID { get; set; }
    }
}
