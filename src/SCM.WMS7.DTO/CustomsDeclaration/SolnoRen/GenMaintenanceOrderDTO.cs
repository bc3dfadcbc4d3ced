/*
 * Maintenance plan and owner ids, with EXCUTE_MAX_DATA_VOLUME held as a string, not a number.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public class GenMaintenanceOrderDTO
    {
        public string EXCUTE_MAX_DATA_VOLUME { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
