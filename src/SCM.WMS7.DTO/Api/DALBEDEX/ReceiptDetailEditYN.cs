/*
 * Carries one receipt detail line for editing: receipt, SKU, vendor, owner, location, lot
 * attributes, quantities and fill order fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.DALBEDEX
{
    public class ReceiptDetailEditYN
    {
        public DateTime? CREATED_DATE { get; set; }
        public string CREATOR_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string FILL_ORDER_TIPS { get; set; }
        /// <summary>
        /// IS_FILL_ORDER is a real bool that defaults to false, while FILL_ORDER_TIPS is free text
        /// kept beside it.
        /// </summary>
        public bool IS_FILL_ORDER { get; set; }
        public string LINE_SOURCE { get; set; }
        public string LOC { get; set; }
        public string LOC_COLUMN_LAYER { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        /// <summary>
        /// RECEIPT_STATUS_SC is an int here, so status codes must be numeric and read 0 when unset.
        /// </summary>
        public int RECEIPT_STATUS_SC { get; set; }
        /// <summary>
        /// The expected quantity and both receiving quantities are nullable, so an unset quantity
        /// is null rather than 0, and sums over them must treat null explicitly.
        /// </summary>
        public decimal? RECEIVEING_ORDER_QTY { get; set; }
        public decimal? RECEIVEING_SELF_QTY { get; set; }
        public string R_UDF10 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
