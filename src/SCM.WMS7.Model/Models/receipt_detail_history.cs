/*
 * Maps receipt_detail_history rows keyed by GUID, each recording a receipt line's quantities, lot
 * attributes, dates and user-defined fields. receipt_detail carries a mapped collection of these
 * rows. The receipt_detail property here is NotMapped, so EF Core sees the relationship only from
 * the detail side. Non-nullable properties such as COMPLETE_QTY or PROCESS_STATUS start at 0 on a
 * new row. A NULL in their columns makes reading the row fail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt_detail_history: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("receipt_detail_history")]
    public partial class receipt_detail_history
    {
        public decimal? ALREADY_IN_USE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? COMPLETE_ON { get; set; }
        public decimal COMPLETE_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DAMAGE_REASON_SC { get; set; }
        public string DN_NO { get; set; }
        public string EA_UOM_ID { get; set; }
        public decimal EXPECTED_QTY { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string FACTORY_CODE { get; set; }
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        public decimal? GROSS_WGT { get; set; }
        /// <summary>
        /// The key is a string, and EF Core does not generate it by convention. Set it before
        /// adding the row; a null or duplicate GUID fails in the change tracker.
        /// </summary>
        public string GUID { get; set; }
        public decimal HEIGHT { get; set; }
        public string HISTORY_ID { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_GENERATE_PT { get; set; }
        public string IS_GENERATE_QC { get; set; }
        public string KEY { get; set; }
        public string KEY_LOT { get; set; }
        public decimal LENGTH { get; set; }
        /// <summary>
        /// LINE_ID is nullable here, while the detail key is not, so the null case has to be
        /// handled when matching a history row to its line.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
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
        /// <summary>
        /// LOT_ATTR26 and LOT_ATTR27 are DateTime?, and LOT_ATTR28–30 are decimal? (see the
        /// LOT_ATTR split in receipt_detail_cancel_history). Code that treats all LOT_ATTR fields
        /// as strings must handle these five separately.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN { get; set; }
        public string LPN_ID { get; set; }
        public decimal? NET_WGT { get; set; }
        /// <summary>
        /// Not nullable, so a new row is written as false unless set.
        /// </summary>
        public bool NEW_LINE_FLAG { get; set; }
        public string OPERATION_DEVICE_TYPE { get; set; }
        public string ORGINBOUND_ORDER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY is nullable here but not in receipt_detail_cancel_history. A null here cannot
        /// be assigned there without a default.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// PROCESS_STATUS is an int and not nullable, so a new row starts at 0 unless set. It has
        /// no counterpart in receipt_detail_cancel_history, so a copied row drops it.
        /// </summary>
        public int PROCESS_STATUS { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string QC_LOT { get; set; }
        public string RDH_UDF1 { get; set; }
        public string RDH_UDF10 { get; set; }
        public string RDH_UDF11 { get; set; }
        public string RDH_UDF2 { get; set; }
        public string RDH_UDF3 { get; set; }
        public string RDH_UDF4 { get; set; }
        public string RDH_UDF5 { get; set; }
        public string RDH_UDF6 { get; set; }
        public string RDH_UDF7 { get; set; }
        public string RDH_UDF8 { get; set; }
        public string RDH_UDF9 { get; set; }
        public string RDL_LINE_ID { get; set; }
        public string REASON_DESCR { get; set; }
        public string REASON_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        /// <summary>
        /// A string here but an int in receipt_detail, e.g. the detail's 3 is stored here as "3".
        /// </summary>
        public string RECEIPT_STATUS_SC { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public DateTime? RECEIVING_DATE { get; set; }
        public DateTime? RECEIVING_ON { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_TYPE { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRANS_ID { get; set; }
        public string UDF17 { get; set; }
        /// <summary>
        /// UNIT_PRICE is nullable here but non-nullable in receipt_detail_cancel_history.
        /// </summary>
        public decimal? UNIT_PRICE { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VIRD_GUID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
        public decimal WIDTH { get; set; }
        /// <summary>
        /// EF Core ignores this property and builds no relationship from it. After a query it stays
        /// null unless code sets it.
        /// </summary>
        [NotMapped]
        public virtual receipt_detail receipt_detail { get; set; }
    }
}
