/*
 * Carries one requirement row: order and OMS references, SKU and owner keys, status and type
 * codes, and the required, planned, unplanned and allocated quantities.
 */
using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The manufacture_required row as the UI edits and lists it (registered against manufacture_required with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ManufactureRequiredEditPlanDTO
    {
        public DateTime? DELIVERED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// MANUFACTURE_ALLOCATED_QTY, PLANED_QTY, REQUIREMENT_QTY and UNPLANED_QTY are
        /// non-nullable, so each is 0 when absent. Nothing here ties them together: REQUIREMENT_QTY
        /// 10 with PLANED_QTY 4 leaves UNPLANED_QTY at whatever was sent.
        /// </summary>
        public decimal MANUFACTURE_ALLOCATED_QTY { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        public int MANUFACTURE_REQUIRED_STATUS_SC { get; set; }
        public string MANUFACTURE_REQUIRED_TYPE_SC { get; set; }
        public string MANUFACTURE_STANDARD_PROCESSES { get; set; }
        /// <summary>
        /// OMS_LINE_ID is the only nullable line id, while ORDER_LINE_ID defaults to 0.
        /// </summary>
        public decimal? OMS_LINE_ID { get; set; }
        public string OMS_ORDER_ID { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PLANED_QTY { get; set; }
        public string PRIORITY { get; set; }
        public decimal REQUIREMENT_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal UNPLANED_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
