/*
 * Holds one receipt header row as settable properties with no logic. PT_STATUS_SC and
 * RECEIPT_STATUS_SC are int, and CONTAINER_QTY, QTY_ORDERED and SKU_COUNT are non-nullable
 * decimals, so unset values read as 0. The expected, received and rejected totals are nullable and
 * stay null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A receipt search answer filled from v_receipt_list (ReceiptService.SearchReceiptAll: GetQueryModeList{v_receipt_list, VReceiptListQueryDTO}): it carries the view's columns.</summary>
    public class VReceiptListQueryDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_REF { get; set; }
        public decimal CONTAINER_QTY { get; set; }
        public string CONTAINER_TYPE_SC { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string DEST_PORT { get; set; }
        public string DRIVER_NAME { get; set; }
        public DateTime? EXPECTED_ARRIVAL_DATE { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string FROM_WH_ID { get; set; }
        public string INBOUND_ID { get; set; }
        public string INCO_TERMS_SC { get; set; }
        public string IS_BILLING { get; set; }
        public string LOADING_TYPE_SC { get; set; }
        public string OWNER_NAME { get; set; }
        public string PAYMENT_TERM_SC { get; set; }
        public string PLACE_DELIVERY { get; set; }
        public string PLACE_DISCHARGE { get; set; }
        public string PO_ID { get; set; }
        /// <summary>
        /// PT_STATUS_SC and RECEIPT_STATUS_SC are int, while the other _SC members here are
        /// strings. Filters on these two must compare numbers, not text.
        /// </summary>
        public int PT_STATUS_SC { get; set; }
        public decimal QTY_ORDERED { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public int RECEIPT_STATUS_SC { get; set; }
        public string R_REMARK { get; set; }
        /// <summary>
        /// R_UDF names are in text order and the set is sparse: 21 to 24 and 29 are absent. A
        /// reflection loop over R_UDF1 to R_UDF30 finds no property for those numbers, so
        /// GetProperty returns null.
        /// </summary>
        public string R_UDF1 { get; set; }
        public string R_UDF10 { get; set; }
        public string R_UDF11 { get; set; }
        public string R_UDF12 { get; set; }
        public string R_UDF13 { get; set; }
        public string R_UDF14 { get; set; }
        public string R_UDF15 { get; set; }
        public string R_UDF16 { get; set; }
        public string R_UDF17 { get; set; }
        public string R_UDF18 { get; set; }
        public string R_UDF19 { get; set; }
        public string R_UDF2 { get; set; }
        public string R_UDF20 { get; set; }
        public string R_UDF25 { get; set; }
        public string R_UDF26 { get; set; }
        public string R_UDF27 { get; set; }
        public string R_UDF28 { get; set; }
        public string R_UDF3 { get; set; }
        public string R_UDF30 { get; set; }
        public string R_UDF4 { get; set; }
        public string R_UDF5 { get; set; }
        public string R_UDF6 { get; set; }
        public string R_UDF7 { get; set; }
        public string R_UDF8 { get; set; }
        public string R_UDF9 { get; set; }
        public string SHIP_NAME { get; set; }
        public decimal SKU_COUNT { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SRC_PORT { get; set; }
        /// <summary>
        /// The three totals are nullable. An outstanding amount computed as expected minus received
        /// minus rejected is null if any term is null: 100 - 60 - null gives null, while 100 - 60 -
        /// 5 gives 35.
        /// </summary>
        public decimal? TOTAL_EXPECTED_QTY { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
        public decimal? TOTAL_REJECTED_QTY { get; set; }
        public string TRAILER_OWNER { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VEHICLE_NUMBER { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string VOYAGE { get; set; }
        public string WAREHOUSE_REF { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
