/*
 * Carries one imported production receipt row. To the base's SKU, owner, vendor, customer and GUID
 * it adds the receipt's external id, remark and UDF, and the line's external line number,
 * quantities, pack, unit, external lot, dates, fifteen lot attributes and remark.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.DRADERA
{
    /// <summary>
    /// One imported row of a production receipt: the receipt's header fields and one line, which
    /// ImportProductionReceiptService maps onto ReceiptEditDTO and ReceiptDetailEditDTO (the line's columns under their names and types).
    /// </summary>
    public class ProductionReceiptDTO : ImportBaseDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string R_REMARK { get; set; }
        public string R_UDF1 { get; set; }
        /// <summary>
        /// These are nullable, so a row that leaves the external line number or a quantity empty
        /// keeps null rather than 0.
        /// </summary>
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string UOM_ID { get; set; }
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// PRODUCE_DATE and EXPIRE_DATE stay null when the row gives no date.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        /// <summary>
        /// All fifteen lot attributes are kept as text, whatever they hold.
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
        public string RD_REMARK { get; set; }
    }
}
