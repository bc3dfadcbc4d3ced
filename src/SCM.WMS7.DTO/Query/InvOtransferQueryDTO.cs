/*
 * Holds one owner transfer header as plain properties: source and target owners, status, type,
 * order source, confirm and review audit pairs, billing fields, nineteen user fields and order
 * totals.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvOtransferQueryDTO
    {
        public string BILLING_OWNER { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        /// <summary>
        /// The date members are nullable; null means no date is set.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_OTRANSFER_ID { get; set; }
        public string EXTERNAL_OTRANSFER_ID2 { get; set; }
        public string INV_OTRANSFER_OPERATION_FLOW { get; set; }
        public string INV_PS_GUID { get; set; }
        public string IS_BILLING { get; set; }
        public string OMS_TRANSFER_ID { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string OTRANSFER_CONFIRM_BY { get; set; }
        public DateTime? OTRANSFER_CONFIRM_DATE { get; set; }
        public DateTime? OTRANSFER_DATE { get; set; }
        public string OTRANSFER_ID { get; set; }
        /// <summary>
        /// The ConvertValue attribute links OTRANSFER_STATUS_SC to IConvertSysCode under the
        /// OTransferStatus key; the framework reading the attribute deals with the value, not this
        /// type.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "OTransferStatus")]
        public string OTRANSFER_STATUS_SC { get; set; }
        public string OTRANSFER_TYPE_SC { get; set; }
        public string OTR_REMARK { get; set; }
        public string OTR_UDF1 { get; set; }
        public string OTR_UDF10 { get; set; }
        public string OTR_UDF11 { get; set; }
        public string OTR_UDF12 { get; set; }
        public string OTR_UDF13 { get; set; }
        public string OTR_UDF14 { get; set; }
        public string OTR_UDF15 { get; set; }
        public string OTR_UDF16 { get; set; }
        public string OTR_UDF17 { get; set; }
        public string OTR_UDF18 { get; set; }
        public string OTR_UDF19 { get; set; }
        public string OTR_UDF2 { get; set; }
        public string OTR_UDF3 { get; set; }
        public string OTR_UDF4 { get; set; }
        public string OTR_UDF5 { get; set; }
        public string OTR_UDF6 { get; set; }
        public string OTR_UDF7 { get; set; }
        public string OTR_UDF8 { get; set; }
        public string OTR_UDF9 { get; set; }
        public string OWNER_ID { get; set; }
        public string RATE_OBJECT_ID { get; set; }
        public string REVIEWED_BY { get; set; }
        public DateTime? REVIEWED_DATE { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_OWNER_ID { get; set; }
        public string TO_SKU_OWNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// OTRANSFER_STATUS_CODE is a non-nullable int while OTRANSFER_STATUS_SC is a string, so
        /// neither can be copied into the other without a conversion, and an unset code reads 0.
        /// </summary>
        public int OTRANSFER_STATUS_CODE { get; set; }
        /// <summary>
        /// ORDER_QTY and PICKED_QTY are nullable; for example, a header with 10 ordered and nothing
        /// picked may hold 10 and null rather than 10 and 0, so code that subtracts them has to
        /// handle null.
        /// </summary>
        public decimal? ORDER_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
    }
}
