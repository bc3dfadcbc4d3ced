/*
 * Maps rows of the inventory_history_bak table onto an Entity Framework Core entity that a
 * DbContext can query, track and save. The string GUID is the only primary key, and EF Core does
 * not generate string keys by convention, so a caller sets it before adding a row. The class is
 * partial, so more members can be declared in another file of the same namespace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inventory_history_bak: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("inventory_history_bak")]
    public partial class inventory_history_bak
    {
        /// <summary>
        /// Non-nullable decimal: a new instance holds 0, so an insert writes 0 unless set, and a
        /// NULL in the column fails when EF reads the row. Nullable ones such as AVAILABLE_QTY may
        /// stay NULL.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string BILLING_ENTITY_ID { get; set; }
        public string CARRIER_ID { get; set; }
        public string CASE_ID { get; set; }
        public decimal CASE_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        public decimal? FREE_STORAGE_DAYS { get; set; }
        /// <summary>
        /// Within one DbContext only one tracked instance may carry a given GUID; attaching a
        /// second with the same value throws.
        /// </summary>
        public string GUID { get; set; }
        public decimal HOLD_QTY { get; set; }
        public string INV_DAY { get; set; }
        public decimal? INV_DAYS { get; set; }
        public DateTime? INV_DAY_NEW { get; set; }
        public decimal? INV_QTY { get; set; }
        public string INV_UDF1 { get; set; }
        public string INV_UDF2 { get; set; }
        public string INV_UDF5 { get; set; }
        public string IS_BILLING { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LPN_ID { get; set; }
        public decimal LPN_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STORAGE_GEN_MODE { get; set; }
        public decimal? TOTAL_GROSS_WEIGHT { get; set; }
        public decimal? TOTAL_NET_WEIGHT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
