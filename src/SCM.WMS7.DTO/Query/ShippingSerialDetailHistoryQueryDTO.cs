/*
 * Describes one shipped serial-number record: the serial and its origins; the carton, case and
 * LPN; the location, lot and lot attributes; receipt and order links; status, quantities and audit
 * fields. It has no logic, and values go in and out only through its setters. LOT_ATTR01 to
 * LOT_ATTR25 are strings, LOT_ATTR26 and 27 are DateTime?, and LOT_ATTR28 to 30 are decimal?, so
 * code that copies attributes by number must switch type at those points.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A shipped serial: ShippingHistoryService.Search answers shipping_serial_detail_history rows as this DTO (GetQueryModeList&lt;shipping_serial_detail_history, ShippingSerialDetailHistoryQueryDTO&gt;), so it carries the table's columns.</summary>
    public class ShippingSerialDetailHistoryQueryDTO
    {
        /// <summary>
        /// CARTON_NUMBER and CARTON_NO are two separate properties, and the class does not copy one
        /// into the other.
        /// </summary>
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string FACTORY_CODE { get; set; }
        /// <summary>
        /// FROM_SERIAL_NO, ORIGINAL_SERIAL_NO, SERIAL_NO and SERIAL_FROM are all independent
        /// strings.
        /// </summary>
        public string FROM_SERIAL_NO { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// LOT and LOT1 are likewise separate, as are KEY_LOT and EXTERNAL_LOT.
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
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORIGINAL_SERIAL_NO { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// SHIPPING_SERIAL_STATUS is an int that reads 0 when unset, while CONTAINER_STATUS further
        /// down is a string.
        /// </summary>
        public int SHIPPING_SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        /// <summary>
        /// The SSHD_UDF names sort as text, so SSHD_UDF10 sits between 1 and 2; all ten numbers are
        /// present.
        /// </summary>
        public string SSHD_UDF1 { get; set; }
        public string SSHD_UDF10 { get; set; }
        public string SSHD_UDF2 { get; set; }
        public string SSHD_UDF3 { get; set; }
        public string SSHD_UDF4 { get; set; }
        public string SSHD_UDF5 { get; set; }
        public string SSHD_UDF6 { get; set; }
        public string SSHD_UDF7 { get; set; }
        public string SSHD_UDF8 { get; set; }
        public string SSHD_UDF9 { get; set; }
        public string STORAGE_LOCATION { get; set; }
        public string VENDOR_ID { get; set; }
        public string WH_ID { get; set; }
        /// <summary>
        /// ACTUAL_QTY, LINE_ID and SKU_QTY are non-nullable decimals that read 0 when unset, unlike
        /// PACK_QTY and RECEIPT_LINE_ID. For example, a new instance gives SKU_QTY as 0 but
        /// PACK_QTY as null.
        /// </summary>
        public decimal ACTUAL_QTY { get; set; }
        public string CARTON_NO { get; set; }
        public string CONTAINER_STATUS { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOT1 { get; set; }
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
        public string SDH_GUID { get; set; }
        public string SERIAL_FROM { get; set; }
        public string SERIAL_NO_GROUP { get; set; }
        /// <summary>
        /// SHIPPING_ORDER_LINE is a string while ORDER_LINE_ID is decimal?, so comparing the two
        /// needs a conversion.
        /// </summary>
        public string SHIPPING_ORDER_LINE { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal SKU_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
