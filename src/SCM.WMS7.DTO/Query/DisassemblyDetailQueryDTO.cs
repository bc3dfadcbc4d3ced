/*
 * Carries one disassembly detail line as get/set properties. It holds the part taken out, its lot
 * and lot attributes, and its stock location. It also holds quantities at each step, the receipt
 * and putaway links, a status, and who created, cancelled or last changed it. Dates and most
 * quantities are nullable, so null means no value was read; a few counts and ids are non-nullable
 * and read 0.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A line of disassembly_detail as the search answers it: filled from the table by GetDisassemblyDetailQueryDto (GetQueryModeList&lt;disassembly_detail, DisassemblyDetailQueryDTO&gt;), so it carries the table's columns.
    /// </summary>
    public class DisassemblyDetailQueryDTO
    {
        /// <summary>
        /// ACTUAL_QTY, DISASSEMBLY_QTY and PUTAWAY_QTY may be null. DISASSEMBLY_CONFIRM_QTY is a
        /// plain decimal, so a confirm quantity that was never set reads 0 and looks like a
        /// confirmed zero.
        /// </summary>
        public decimal? ACTUAL_QTY { get; set; }
        public DateTime? CANCELLED_TIME { get; set; }
        public string CANCELLED_USER { get; set; }
        public string CASE_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal DISASSEMBLY_CONFIRM_QTY { get; set; }
        /// <summary>
        /// DISASSEMBLY_DETAIL_STATUS is tied through ConvertValue to IConvertSysCode under the
        /// DisassemblyDetailStatus key. DISASSEMBLY_STATUS below carries no such attribute and
        /// stays as read.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "DisassemblyDetailStatus")]
        public string DISASSEMBLY_DETAIL_STATUS { get; set; }
        public string DISASSEMBLY_DREMARK { get; set; }
        public string DISASSEMBLY_DUDF1 { get; set; }
        public string DISASSEMBLY_DUDF10 { get; set; }
        public string DISASSEMBLY_DUDF2 { get; set; }
        public string DISASSEMBLY_DUDF3 { get; set; }
        public string DISASSEMBLY_DUDF4 { get; set; }
        public string DISASSEMBLY_DUDF5 { get; set; }
        public string DISASSEMBLY_DUDF6 { get; set; }
        public string DISASSEMBLY_DUDF7 { get; set; }
        public string DISASSEMBLY_DUDF8 { get; set; }
        public string DISASSEMBLY_DUDF9 { get; set; }
        public string DISASSEMBLY_ID { get; set; }
        public string DISASSEMBLY_PICK_ID { get; set; }
        public decimal? DISASSEMBLY_QTY { get; set; }
        public string DISASSEMBLY_STATUS { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public DateTime? FIRST_RECEIPT_DATE { get; set; }
        /// <summary>
        /// KEY_LOT, LOT and EXTERNAL_LOT are three separate strings that nothing here links.
        /// </summary>
        public string KEY_LOT { get; set; }
        /// <summary>
        /// LINE_ID and RECEIPT_LINE_ID are non-nullable decimals, so a line built without them
        /// reads 0 for both.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR25 are strings, LOT_ATTR26 and LOT_ATTR27 nullable dates, and
        /// LOT_ATTR28 to LOT_ATTR30 nullable decimals. A caller setting attributes by number must
        /// match that type.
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
        /// <summary>
        /// OWNER_ID and SKU_OWNER_ID are separate strings; nothing here keeps them equal.
        /// </summary>
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PT_STATUS_SC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string UNIT_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
