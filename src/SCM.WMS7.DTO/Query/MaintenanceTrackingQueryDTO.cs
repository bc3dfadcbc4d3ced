/*
 * Holds one maintenance tracking order header as settable properties with no behaviour: parties,
 * linked receipt and shipping orders, ports, transport mode, and a status and a type code.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A maintenance tracking order (v_maintenance_tracking_list, registered with MaintenanceTrackingEditDTO in RegisterOraModel), as listed: the columns of maintenance_tracking.</summary>
    public class MaintenanceTrackingQueryDTO
    {
        public string ADDRESSEE_ADDRESS { get; set; }
        public string ADDRESSEE_CONTACT { get; set; }
        public string ADDRESSEE_ID { get; set; }
        public string ADDRESSEE_NAME { get; set; }
        public string ADDRESSEE_PHONE { get; set; }
        public string BORROW_APPLICANT { get; set; }
        public string CARRIER_ID { get; set; }
        public string DEST_PORT { get; set; }
        public string ORIGIN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RESPONSIBLE_PARTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SRC_PORT { get; set; }
        public string TRACKING_ID { get; set; }
        /// <summary>
        /// The status is an int code tagged with ConvertValue, naming IConvertSysCode and the
        /// MaintenanceTrackingStatus key; it reads 0 when unset.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "MaintenanceTrackingStatus")]
        public int TRACKING_STATUS_SC { get; set; }
        /// <summary>
        /// Unlike the status, the type code is a string and carries no ConvertValue tag.
        /// </summary>
        public string TRACKING_TYPE_SC { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
