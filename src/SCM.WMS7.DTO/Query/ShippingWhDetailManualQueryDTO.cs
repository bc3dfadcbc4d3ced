/*
 * Describes one inventory row offered for an order: the location with its zone, row, column and
 * level; the LPN and case with their targets; the SKU, pack and unit; and allocated, available and
 * stock-up quantities.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinventory_udf_shipping row as the UI edits and lists it (registered against vinventory_udf_shipping with AddModelDto in RegisterOraModel).
    /// </summary>
    /// <summary>A row of vinventory_udf_shipping: registered against vinventory_udf_shipping (RegisterOraModel), the DTO of its rows.</summary>
    public class ShippingWhDetailManualQueryDTO
    {
        /// <summary>
        /// All quantities here are decimal?, so unset ones are null: with lifted operators, an
        /// AVAILABLE_QTY of 5 minus a null ALLOCATED_QTY yields null, not 5.
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string COLUMN { get; set; }
        public string DOOR { get; set; }
        public string EA_UOM_ID { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOC_LEVEL { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is a string here, while ShippingOrderShipQueryDTO holds it as an int.
        /// </summary>
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string ROUTE { get; set; }
        public string ROW { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string STOP { get; set; }
        /// <summary>
        /// TO_LPN_ID and TO_CASE_ID are separate from LPN_ID and CASE_ID, and the class does not
        /// fill them from those.
        /// </summary>
        public string TO_CASE_ID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
