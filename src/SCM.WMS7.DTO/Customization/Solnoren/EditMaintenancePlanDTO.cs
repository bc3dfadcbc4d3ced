/*
 * Identifies a maintenance plan by its identifier alone.
 */
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class EditMaintenancePlanDTO
    {
        public string MAINTENANCE_PLAN_ID { get; set; }
    }
}
