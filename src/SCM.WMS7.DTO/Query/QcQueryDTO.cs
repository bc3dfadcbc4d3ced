/*
 * QC order header: the receipt, inbound, PO and external receipt it relates to, owner and vendor,
 * the QC type, flow and status codes, who did the QC and when, and a few QC_UDF fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class QcQueryDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string INBOUND_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_QC { get; set; }
        public string IS_RECEIVED { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PO_ID { get; set; }
        public string QC_BY { get; set; }
        public DateTime? QC_DATE { get; set; }
        public string QC_FLOW_SC { get; set; }
        public string QC_ID { get; set; }
        /// <summary>
        /// QC_STATUS_SC is a non-nullable int, so a header whose status was never set reads 0.
        /// </summary>
        public int QC_STATUS_SC { get; set; }
        public string QC_TYPE_SC { get; set; }
        public string QC_UDF1 { get; set; }
        /// <summary>
        /// QC_UDF2 is a non-nullable decimal while QC_UDF1 and QC_UDF5 are strings, so it reads 0
        /// when unset rather than null.
        /// </summary>
        public decimal QC_UDF2 { get; set; }
        public string QC_UDF5 { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
