/*
 * Represents one inventory position for replenishment: owner and SKU, location, lot, LPN and case,
 * inventory, available and location-allocated quantities, the thirty lot attributes, dates, an
 * order link and a status. It extends REPLOTATTRIBUTE, so it also carries whatever that base
 * declares. A second constructor fills a new instance from a vinventory row through
 * AutoMapper.Extend.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReplenishmentRenturnInv : global::SCM.WMS7.DTO.Out.REPLOTATTRIBUTE
    {
        /// <summary>
        /// Needed because adding the vinventory constructor removes the implicit parameterless one,
        /// which object initializers and new() generic constraints rely on.
        /// </summary>
        public ReplenishmentRenturnInv()
        {
        }

        /// <summary>A copy of the inventory row's fields (the row itself is not changed).</summary>
        public ReplenishmentRenturnInv(global::SCM.WMS7.Model.Models.vinventory inv)
        {
            // Runs after the base constructor, so any values Extend writes replace what
            // REPLOTATTRIBUTE's parameterless constructor set.
            global::SCM.WMS7.DTO.AutoMapper.Extend(this, inv);
        }

        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string INV_ATTR { get; set; }
        public decimal? INV_QTY { get; set; }
        /// <summary>
        /// IsUnavailable is a plain bool, so it reads false until something sets it.
        /// </summary>
        public bool IsUnavailable { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public decimal? LOC_ALLOCATE_QTY { get; set; }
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
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates and LOT_ATTR28 to LOT_ATTR30 nullable
        /// decimals, the same layout as the other lot-attribute types in this folder but with
        /// upper-case names.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public LpnLocationNew STATUS_SC { get; set; }
        public string STORAGE_LOCATION { get; set; }
    }
}
