/*
 * Holds one transfer header as plain properties: type, mode, reason, status, order source, confirm
 * and review audit pairs, billing flags, user fields and totals.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvTransferQueryDTO
    {
        public string TRANSFER_ID { get; set; }
        public string ORDER_CLOSE_REASON { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID2 { get; set; }
        public string INV_PS_GUID { get; set; }
        public string INV_TRANSFER_OPERATION_FLOW { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string REVIEWED_BY { get; set; }
        public System.DateTime? REVIEWED_DATE { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        /// <summary>
        /// TOTAL_CONFIRM_QTY and TOTAL_TRANSFER_QTY are nullable and not computed here; they hold
        /// whatever totals the filler assigns, and null when none is assigned.
        /// </summary>
        public decimal? TOTAL_CONFIRM_QTY { get; set; }
        public decimal? TOTAL_TRANSFER_QTY { get; set; }
        public string TRANSFER_CONFIRM_BY { get; set; }
        public System.DateTime? TRANSFER_CONFIRM_DATE { get; set; }
        public System.DateTime? TRANSFER_DATE { get; set; }
        public string TRANSFER_MODE_SC { get; set; }
        public string TRANSFER_REASON_DESCR { get; set; }
        public string TRANSFER_REASON_SC { get; set; }
        /// <summary>
        /// The ConvertValue attribute links TRANSFER_STATUS_SC to IConvertSysCode under the
        /// TransferStatus key; here the member is an int, not a string as in the move and owner
        /// transfer headers, so code mapping it from a string status field needs a conversion.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "TransferStatus")]
        public int TRANSFER_STATUS_SC { get; set; }
        public string TRANSFER_TYPE_SC { get; set; }
        public string TR_REMARK { get; set; }
        public string TR_UDF1 { get; set; }
        public string TR_UDF10 { get; set; }
        public string TR_UDF2 { get; set; }
        public string TR_UDF3 { get; set; }
        public string TR_UDF6 { get; set; }
        public string TR_UDF9 { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
