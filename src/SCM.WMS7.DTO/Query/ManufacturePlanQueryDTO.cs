/*
 * Holds one manufacture plan as settable properties: identifiers, the linked order and
 * requirement, production line, process text, the planned daily quantity and four optional dates.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The manufacture_plan row as the UI edits and lists it (registered against manufacture_plan with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ManufacturePlanQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? MANUFACTURE_BEGIN_DATE { get; set; }
        public DateTime? MANUFACTURE_END_DATE { get; set; }
        public string MANUFACTURE_ORDER_ID { get; set; }
        public DateTime? MANUFACTURE_PLAN_BEGIN_DATE { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        /// <summary>
        /// The int status code is tagged with ConvertValue, naming IConvertSysCode and the
        /// ManufacturePlanStatus key; it reads 0 when unset.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "ManufacturePlanStatus")]
        public int MANUFACTURE_PLAN_STATUS_SC { get; set; }
        public string MANUFACTURE_PROCESSES { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        /// <summary>
        /// Non-nullable, so a missing daily quantity reads 0, while every date above may be null.
        /// </summary>
        public decimal PLAN_DAY_QTY { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        /// <summary>
        /// Kept as text; nothing in this class reads or compares it.
        /// </summary>
        public string ROW_VERSION { get; set; }
    }
}
