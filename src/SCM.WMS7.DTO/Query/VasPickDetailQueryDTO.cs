/*
 * Declares the VAS pick detail DTO: keys for order, line, location, lot and LPN, source and target
 * locations, pack data, quantities, handover and VAS statuses, EDI and device-task flags, and
 * thirty VAS lot attributes.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A vas_pick_detail row as the searches answer it: filled from the table by GetVasPickDetail (GetQueryModeList&lt;vas_pick_detail, VasPickDetailQueryDTO&gt;) and GetVasPickDetailNoPage (Map&lt;List&lt;vas_pick_detail&gt;, List&lt;VasPickDetailQueryDTO&gt;&gt;), so it carries the table's columns.
    /// </summary>
    public class VasPickDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        /// <summary>
        /// CANCEL_QTY, HAVDOVER_QTY and VAS_QTY are non-nullable decimals and read 0 when unset,
        /// whereas ALLOCATED_QTY, PICKED_QTY, PACK_QTY and VASED_QTY read null.
        /// </summary>
        public decimal CANCEL_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// HANDOVER_STATUS_SC and VAS_STATUS_SC are ints, so an unset status cannot be told apart
        /// from a stored 0.
        /// </summary>
        public int HANDOVER_STATUS_SC { get; set; }
        public decimal HAVDOVER_QTY { get; set; }
        public string IS_CREATE_DEVICE_TASK { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID here is an int, while the VAS order detail DTO declares its LINE_ID as a
        /// decimal; copying between them needs an explicit conversion, and casting a fractional
        /// decimal to int truncates it.
        /// </summary>
        public int LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR13 and VAS_LOT_ATTR13 are distinct properties, and setting one leaves the other
        /// untouched.
        /// </summary>
        public string LOT_ATTR13 { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STOCKUP_GUID { get; set; }
        /// <summary>
        /// TO_CASE_ID, TO_LOC and TO_LPN_ID are separate target values that sit beside CASE_ID, LOC
        /// and LPN_ID.
        /// </summary>
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? VASED_QTY { get; set; }
        /// <summary>
        /// VAS_DATE_A to VAS_DATE_C are strings, not DateTime, so no date parsing or checking
        /// happens on assignment.
        /// </summary>
        public string VAS_DATE_A { get; set; }
        public string VAS_DATE_B { get; set; }
        public string VAS_DATE_C { get; set; }
        /// <summary>
        /// Thirty string attributes, VAS_LOT_ATTR01 to VAS_LOT_ATTR30, each null until set.
        /// </summary>
        public string VAS_LOT_ATTR01 { get; set; }
        public string VAS_LOT_ATTR02 { get; set; }
        public string VAS_LOT_ATTR03 { get; set; }
        public string VAS_LOT_ATTR04 { get; set; }
        public string VAS_LOT_ATTR05 { get; set; }
        public string VAS_LOT_ATTR06 { get; set; }
        public string VAS_LOT_ATTR07 { get; set; }
        public string VAS_LOT_ATTR08 { get; set; }
        public string VAS_LOT_ATTR09 { get; set; }
        public string VAS_LOT_ATTR10 { get; set; }
        public string VAS_LOT_ATTR11 { get; set; }
        public string VAS_LOT_ATTR12 { get; set; }
        public string VAS_LOT_ATTR13 { get; set; }
        public string VAS_LOT_ATTR14 { get; set; }
        public string VAS_LOT_ATTR15 { get; set; }
        public string VAS_LOT_ATTR16 { get; set; }
        public string VAS_LOT_ATTR17 { get; set; }
        public string VAS_LOT_ATTR18 { get; set; }
        public string VAS_LOT_ATTR19 { get; set; }
        public string VAS_LOT_ATTR20 { get; set; }
        public string VAS_LOT_ATTR21 { get; set; }
        public string VAS_LOT_ATTR22 { get; set; }
        public string VAS_LOT_ATTR23 { get; set; }
        public string VAS_LOT_ATTR24 { get; set; }
        public string VAS_LOT_ATTR25 { get; set; }
        public string VAS_LOT_ATTR26 { get; set; }
        public string VAS_LOT_ATTR27 { get; set; }
        public string VAS_LOT_ATTR28 { get; set; }
        public string VAS_LOT_ATTR29 { get; set; }
        public string VAS_LOT_ATTR30 { get; set; }
        public string VAS_NO { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PICK_GUID { get; set; }
        public string VAS_POSITION_TYPE { get; set; }
        public decimal VAS_QTY { get; set; }
        public int VAS_STATUS_SC { get; set; }
        public string VAS_TYPE { get; set; }
        public string VPD_UDF1 { get; set; }
        public string WAVE_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
