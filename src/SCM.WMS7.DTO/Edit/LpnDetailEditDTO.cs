/*
 * Holds one LPN detail row: identifiers, SKU and lot numbers, quantity, dates, audit fields and a
 * series of LPN_DUDF text slots.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class LpnDetailEditDTO
    {
        public string CASE_ID { get; set; }
        public string GUID { get; set; }
        public string LPN_DUDF1 { get; set; }
        public string LPN_DUDF10 { get; set; }
        public string LPN_DUDF20 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PRODUCE_DATE is nullable like the other dates here, so an omitted date stays null rather
        /// than becoming DateTime.MinValue.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        public string PRODUCT_LOT_NO { get; set; }
        /// <summary>
        /// QTY is a nullable decimal, and arithmetic on it yields null when it is unset. For
        /// example, QTY + 5 is null, so callers need a default such as QTY ?? 0.
        /// </summary>
        public decimal? QTY { get; set; }
        public string RECEIPT_EXTERNAL_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SAP_LOT_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        /// <summary>
        /// STATUS is a nullable int here, while LpnEditDTO keeps its STATUS as a string, so values
        /// cannot be copied between the two without conversion.
        /// </summary>
        public int? STATUS { get; set; }
        /// <summary>
        /// TO_LPN_ID and TO_CASE_ID sit beside LPN_ID and CASE_ID as a second pair of identifiers
        /// on the same row.
        /// </summary>
        public string TO_LPN_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string LPN_DUDF2 { get; set; }
        public string LPN_DUDF3 { get; set; }
        public string LPN_DUDF4 { get; set; }
        public string LPN_DUDF5 { get; set; }
        public string LPN_DUDF6 { get; set; }
        public string LPN_DUDF7 { get; set; }
        public string LPN_DUDF8 { get; set; }
        public string LPN_DUDF9 { get; set; }
        public string LPN_LOCATION { get; set; }
        public string PRODUCT_LINE { get; set; }
        public string PRODUCT_SHIFT { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
