/*
 * Declares the same line fields as ShippingOrderAllocationDetailQueryDTO under the same names,
 * with LINE_ID and SHIPPING_ORDER_ID listed first. It sits in the SCM.WMS7.DTO.Edit namespace
 * while importing SCM.WMS7.DTO.Query, so callers reference it through Edit. The two classes are
 * separate types, so a field added to one must be added to the other by hand for both to carry it.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A row of v_shipping_detail_list (OutboundInfoService maps the deleted line's view row onto it and saves it in the event log of the deletion).</summary>
    public class ShippingOrderDetailEditDTO1
    {
        /// <summary>
        /// LINE_ID is non-nullable and reads 0 until set; SHIPPING_ORDER_ID is null until set.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public string ALLOCATE_RULE_ID { get; set; }
        public string BUYER_PO { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? CLOSED_DATE { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        /// <summary>
        /// GROSS_WGT, TOTAL_GROSS_WGT and VOLUME are non-nullable here as in the query DTO, so
        /// unset values read 0.
        /// </summary>
        public decimal GROSS_WGT { get; set; }
        public string IS_MANUAL_STOCKUP { get; set; }
        public string IS_WAVE { get; set; }
        public string LOC { get; set; }
        public string LOTATTR_CONSTRAINT_ID { get; set; }
        /// <summary>
        /// Lot attributes stop at LOT_ATTR15, all strings.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        /// <summary>
        /// NET_WGT is the one field whose type differs from ShippingOrderAllocationDetailQueryDTO:
        /// here it is nullable, so an unset weight stays null rather than 0, and copying it into
        /// the query DTO's non-nullable NET_WGT needs a fallback for null.
        /// </summary>
        public decimal? NET_WGT { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public decimal? ORDER_QTY { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC, STOCKUP_STATUS_SC and WARNING_STATUS are ints that read 0 when unset.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        /// <summary>
        /// ORIGINAL_QTY, ORDER_QTY and the allocated, picked, reviewed and shipped quantities are
        /// independent nullable decimals.
        /// </summary>
        public decimal? ORIGINAL_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PREALLOCATED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        /// <summary>
        /// Only the SOD_UDF suffixes declared here are properties, in text order, matching the
        /// query DTO's set exactly.
        /// </summary>
        public string SOD_UDF1 { get; set; }
        public string SOD_UDF10 { get; set; }
        public string SOD_UDF11 { get; set; }
        public string SOD_UDF12 { get; set; }
        public string SOD_UDF13 { get; set; }
        public string SOD_UDF15 { get; set; }
        public string SOD_UDF17 { get; set; }
        public string SOD_UDF18 { get; set; }
        public string SOD_UDF2 { get; set; }
        public string SOD_UDF20 { get; set; }
        public string SOD_UDF23 { get; set; }
        public string SOD_UDF24 { get; set; }
        public string SOD_UDF25 { get; set; }
        public string SOD_UDF27 { get; set; }
        public string SOD_UDF28 { get; set; }
        public string SOD_UDF29 { get; set; }
        public string SOD_UDF3 { get; set; }
        public string SOD_UDF4 { get; set; }
        public string SOD_UDF5 { get; set; }
        public string SOD_UDF6 { get; set; }
        public string SOD_UDF7 { get; set; }
        public string SOD_UDF8 { get; set; }
        public string SOD_UDF9 { get; set; }
        /// <summary>
        /// SO_UDF10 keeps the SO_ prefix of the query DTO.
        /// </summary>
        public string SO_UDF10 { get; set; }
        /// <summary>
        /// STOCKUP_QTY is nullable while STOCKUP_STATUS_SC is not.
        /// </summary>
        public decimal? STOCKUP_QTY { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal VOLUME { get; set; }
        public int WARNING_STATUS { get; set; }
        /// <summary>
        /// WAVE_ID and IS_WAVE are separate strings with nothing here linking them.
        /// </summary>
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
