/*
 * Maps the view v_shipping_detail_history to an EF Core entity keyed by SHIPPING_HISTORY_ID, one
 * property per column of the same name. Because it has a key, tracking queries resolve each key
 * value to a single instance, and the context can record edits to loaded rows. Quantity columns
 * mix nullable and non-nullable decimals, and the three line identifiers use different types, so
 * joins and arithmetic across them need care.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_detail_history: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_HISTORY_ID))]
    [Table("v_shipping_detail_history")]
    public partial class v_shipping_detail_history
    {
        /// <summary>
        /// Non-nullable decimal; a NULL throws on materialization.
        /// </summary>
        public decimal AVAILABLE_CANCEL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EA_UOM_ID { get; set; }
        /// <summary>
        /// EDITDATE and UPDATED_DATE are separate nullable columns; nothing here keeps them in
        /// step.
        /// </summary>
        public DateTime? EDITDATE { get; set; }
        public string EDI_SYNC_FLG { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        /// <summary>
        /// EXTERNAL_LINE_ID and ORDER_LINE_ID are decimal?, LINE_NO is a non-nullable decimal, and
        /// SHIPPING_ORDER_LINE is a string. Matching them needs conversion.
        /// </summary>
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string FACTORY_CODE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public string IS_SHIPPING_INTRANSIT { get; set; }
        public string KEY_LOT { get; set; }
        public decimal LINE_NO { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, 26 and 27 are DateTime?, and 28 to 30 are
        /// decimal?, each bound by exact name.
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
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        /// <summary>
        /// Non-nullable int, like SIGN_STATUS; a NULL in either throws on read.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// PICKED_QTY and SHIP_QTY are non-nullable, while SHIPPED_QTY and SIGN_QTY are decimal?.
        /// SHIP_QTY 5 minus a null SIGN_QTY yields null.
        /// </summary>
        public decimal PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        /// <summary>
        /// The SDH_UDF columns are strings; SDH_UDF10 sits after SDH_UDF1 by text order only.
        /// </summary>
        public string SDH_UDF1 { get; set; }
        public string SDH_UDF10 { get; set; }
        public string SDH_UDF2 { get; set; }
        public string SDH_UDF3 { get; set; }
        public string SDH_UDF4 { get; set; }
        public string SDH_UDF5 { get; set; }
        public string SDH_UDF6 { get; set; }
        public string SDH_UDF7 { get; set; }
        public string SDH_UDF8 { get; set; }
        public string SDH_UDF9 { get; set; }
        public string SHIPPED_BY { get; set; }
        public DateTime? SHIPPED_DATE { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        /// <summary>
        /// EF Core key: every row must carry a non-null value, and distinct rows need distinct
        /// values, or they collapse into one tracked instance.
        /// </summary>
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_INTRANSIT_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_LINE { get; set; }
        public decimal SHIP_QTY { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public decimal? SIGN_QTY { get; set; }
        public int SIGN_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        /// <summary>
        /// TOTAL_GROSS_WGT, TOTAL_NET_WGT and TOTAL_VOLUME are read as given, not derived from
        /// GROSS_WGT, NET_WGT or VOLUME.
        /// </summary>
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
    }
}
