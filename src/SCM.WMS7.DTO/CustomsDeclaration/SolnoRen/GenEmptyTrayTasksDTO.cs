/*
 * Input for empty tray tasks: zone, location usage code, status, UDF info and a SQL_WHERE string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class GenEmptyTrayTasksDTO
    {
        public string LOC_USAGE_SC { get; set; }
        public string SQL_WHERE { get; set; }
        public string STATUS { get; set; }
        public string UDF_INFO { get; set; }
        public string ZONE_ID { get; set; }
    }
}
