/*
 * Holds one maintenance order header with its plan, owner, date, quantities and status, and has no
 * behaviour.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class MaintenanceOrderQueryDTO
    {
        public DateTime? MAINTENANCE_DATE { get; set; }
        public string MAINTENANCE_PLAN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string MAINTENANCE_ORDER_ID { get; set; }
        public decimal? ACTUAL_MAINTENANCE_QTY { get; set; }
        public decimal? EXPECT_MAINTENANCE_QTY { get; set; }
        public string IS_AUTO_HOLD { get; set; }
        /// <summary>
        /// MAINTAINED_LOC_QTY, TOTAL_LOC_QTY and ORIGINAL_QTY default to 0, while the expected and
        /// actual quantities are nullable.
        /// </summary>
        public decimal MAINTAINED_LOC_QTY { get; set; }
        public string MAINTENANCE_DIMENSION { get; set; }
        public string MAINTENANCE_ITEM { get; set; }
        /// <summary>
        /// The attribute links this status to IConvertSysCode with the key MaintenanceOrderStatus;
        /// MO_GENERATE_TYPE_SC has no such attribute.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "MaintenanceOrderStatus")]
        public int MAINTENANCE_ORDER_STATUS_SC { get; set; }
        public int MO_GENERATE_TYPE_SC { get; set; }
        public decimal ORIGINAL_QTY { get; set; }
        public decimal TOTAL_LOC_QTY { get; set; }
    }
}
