/*
 * Carries one received serial-numbered unit with the line, lot and packing data recorded for it:
 * the serial number, GUID and QR code; its carton, case, LPN, location and lot keys; thirty
 * numbered lot attributes; pack and unit-of-measure ids; and audit stamps. It has no logic, and
 * every member is a settable property. Most members match ReceiptSerialDetailEditDTO by name, but
 * RECEIPT_LINE_ID and the status field differ in type.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A received serial as the code maps it to and from receipt_serial_detail_history (BaseInfoService, InboundInfoService, AddModelDto): it carries that table's columns.</summary>
    public class ReceiptSerialDetailHistoryEditDTO
    {
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public string EA_UOM_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        /// <summary>
        /// KEY_LOT and LOT are separate strings. The class derives neither one from the other or
        /// from the LOT_ATTR values.
        /// </summary>
        public string KEY_LOT { get; set; }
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
        /// Attributes 26 and 27 are DateTime?, 28 to 30 are decimal?, and 01 to 25 are strings,
        /// matching the other lot-bearing DTOs slot for slot.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RDH_GUID { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal RECEIPT_LINE_ID { get; set; }
        /// <summary>
        /// This status is a non-nullable int, so an unset value reads 0 and cannot be told apart
        /// from a real status 0.
        /// </summary>
        public int RECEIPT_SERIAL_STATUS { get; set; }
        public string RSDH_UDF3 { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        /// <summary>
        /// SERIAL_QR_CODE is a plain string beside SERIAL_NO, and nothing here builds one from the
        /// other.
        /// </summary>
        public string SERIAL_QR_CODE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string UOM_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string RSDH_UDF1 { get; set; }
    }
}
