/*
 * Maps the vinventory view for Entity Framework Core and, unlike the other inventory views here,
 * gives it a composite key of LOT, LOC, LPN_ID and CASE_ID, so the context can track its rows.
 * Each row joins one stock position with its lot attributes, LPN fields, SKU, vendor and zone
 * data, and several quantity columns. The nested class _ holds some column names as string
 * constants, for code that builds queries from names rather than from properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOT), nameof(LOC), nameof(LPN_ID), nameof(CASE_ID))]
    [Table("vinventory")]
    public partial class vinventory
    {
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? ASSEMBLED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string BIZ_UNIT_ID { get; set; }
        public string BOM_ID { get; set; }
        public string CASE_ID { get; set; }
        public string COUNTRY_ID { get; set; }
        public string CUSTOMS_STATUS { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string FD_LPN_ID { get; set; }
        public string FLAG { get; set; }
        public decimal HOLD_QTY { get; set; }
        public DateTime? INVENTORY_DATE { get; set; }
        public decimal INV_QTY { get; set; }
        public string INV_TYPE { get; set; }
        public string IS_SAME_LOT { get; set; }
        public string IS_SAME_SKU { get; set; }
        public string KEY_LOT { get; set; }
        public string LEVEL { get; set; }
        public string LIC_NO { get; set; }
        public string LIC_PLATE { get; set; }
        public string LOC { get; set; }
        public string LOCATION { get; set; }
        /// <summary>
        /// LOT is one of the four key parts, with LOC, LPN_ID and CASE_ID. Entity Framework Core
        /// accepts no null in any key part of a tracked row, and a tracking query that returns two
        /// rows with equal key values gives back one instance for both. For example, rows (L1,
        /// A-01, P1, C1, SKU X) and (L1, A-01, P1, C1, SKU Y) would both surface as the SKU X
        /// object.
        /// </summary>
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
        /// <summary>
        /// The class has both zero-padded names (LOT_ATTR01 to LOT_ATTR09) and unpadded ones
        /// (LOT_ATTR1 to LOT_ATTR9), and these are separate columns, so code must use the spelling
        /// the view actually fills.
        /// </summary>
        public string LOT_ATTR1 { get; set; }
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
        public string LOT_ATTR2 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        /// <summary>
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates and LOT_ATTR28 to LOT_ATTR30 are nullable
        /// decimals; every other lot attribute is a string.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public string LOT_ATTR3 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LOT_ATTR4 { get; set; }
        public string LOT_ATTR5 { get; set; }
        public string LOT_ATTR6 { get; set; }
        public string LOT_ATTR7 { get; set; }
        public string LOT_ATTR8 { get; set; }
        public string LOT_ATTR9 { get; set; }
        public string LPN_ID { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF10 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string LPN_UDF8 { get; set; }
        public string LPN_UDF9 { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PALLET_FLAG { get; set; }
        public decimal PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? PRODUCT_DATE { get; set; }
        public string PROHIBIT_OUTBOUND { get; set; }
        public decimal PUTAWAY_QTY { get; set; }
        /// <summary>
        /// QTY is a separate non-nullable column beside INV_QTY, and nothing here derives one from
        /// the other.
        /// </summary>
        public decimal QTY { get; set; }
        public string QUALITY_CODE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SERIAL_NUMB { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string SPECIES_ID { get; set; }
        /// <summary>
        /// STATUS is a non-nullable int here, whereas vinventory_location reads STATUS as a string.
        /// </summary>
        public int STATUS { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string UNIT_ID { get; set; }
        public string UOM_RANK { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WAREHOUSE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE { get; set; }
        public string ZONE_ID { get; set; }

        /// <summary>The column names, for building queries by name.</summary>
        public static class _
        {
            /// <summary>
            /// Each constant's text equals the property of the same name, so renaming a property
            /// means changing the string as well. Only AVAILABLE_QTY, CASE_ID and LPN_ID are
            /// listed, so any other column name has to be written out where it is used.
            /// </summary>
            public const string AVAILABLE_QTY = "AVAILABLE_QTY";
            public const string CASE_ID = "CASE_ID";
            public const string LPN_ID = "LPN_ID";
        }
    }
}
