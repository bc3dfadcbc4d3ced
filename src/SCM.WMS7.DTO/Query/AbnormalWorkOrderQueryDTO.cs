/*
 * Holds the order's id, source, associated and external ids, business module, container, reason,
 * escalation and processing details, a FILE field and one user field. The date fields are
 * nullable, so an order not yet escalated or processed keeps them null.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The abnormal_work_order row as the UI edits and lists it (registered against abnormal_work_order with AddModelDto in RegisterOraModel).
    /// </summary>
    public class AbnormalWorkOrderQueryDTO
    {
        /// <summary>
        /// The ConvertValue attribute names IConvertSysCode with the key AbnormalStatus, so this
        /// stored status code is handed to that converter under that key.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "AbnormalStatus")]
        public string ABNORMAL_STATUS_SC { get; set; }
        public string ABNORMAL_WORK_ORDER_ID { get; set; }
        public string ABNORMAL_ESCALATION_BY { get; set; }
        public DateTime? ABNORMAL_ESCALATION_DATE { get; set; }
        public string ABNORMAL_REASON { get; set; }
        public string ABNORMAL_SOURCE { get; set; }
        public DateTime? ACTUAL_PROCESS_DATE { get; set; }
        public string AO_UDF1 { get; set; }
        public string ASSOCIATED_ID { get; set; }
        public string BUSINESS_MODULE { get; set; }
        public string FILE { get; set; }
        public string PROCESS_BY { get; set; }
        public string PROCESS_DESC { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SOURCE_EXTERNAL_ID { get; set; }
        public string SOURCE_ORDER_ID { get; set; }
    }
}
