/*
 * Edits a maintenance order header: owner, a required status code, and expected and actual
 * quantities that may be null.
 */
namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public class EditMaintenanceOrderDTO
    {
        public decimal? ACTUAL_MAINTENANCE_QTY { get; set; }
        public decimal? EXPECT_MAINTENANCE_QTY { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
    }
}
