/*
 * Carries a batch number and forty lot-attribute strings, LOT_ATT01 to LOT_ATT40, with no quantity
 * field of its own.
 */
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The batch and lot attributes of a SKU quantity (from a receipt line).
    /// </summary>
    public class SkuQtyQueryDTO
    {
        /// <summary>
        /// BATCH_NO sits beside the attributes, not among them, so code that walks LOT_ATT01 to
        /// LOT_ATT40 by name must handle it separately.
        /// </summary>
        public string BATCH_NO { get; set; }
        /// <summary>
        /// Names use the LOT_ATT prefix, unlike LOT_ATTR in SkuMaterialCostQueryDTO and
        /// StockPickDetail, so copying by name between them matches nothing; every attribute is a
        /// string, so dates or numbers must be formatted on write and parsed on read, and an unset
        /// one stays null.
        /// </summary>
        public string LOT_ATT01 { get; set; }
        public string LOT_ATT02 { get; set; }
        public string LOT_ATT03 { get; set; }
        public string LOT_ATT04 { get; set; }
        public string LOT_ATT05 { get; set; }
        public string LOT_ATT06 { get; set; }
        public string LOT_ATT07 { get; set; }
        public string LOT_ATT08 { get; set; }
        public string LOT_ATT09 { get; set; }
        public string LOT_ATT10 { get; set; }
        public string LOT_ATT11 { get; set; }
        public string LOT_ATT12 { get; set; }
        public string LOT_ATT13 { get; set; }
        public string LOT_ATT14 { get; set; }
        public string LOT_ATT15 { get; set; }
        public string LOT_ATT16 { get; set; }
        public string LOT_ATT17 { get; set; }
        public string LOT_ATT18 { get; set; }
        public string LOT_ATT19 { get; set; }
        public string LOT_ATT20 { get; set; }
        public string LOT_ATT21 { get; set; }
        public string LOT_ATT22 { get; set; }
        public string LOT_ATT23 { get; set; }
        public string LOT_ATT24 { get; set; }
        public string LOT_ATT25 { get; set; }
        public string LOT_ATT26 { get; set; }
        public string LOT_ATT27 { get; set; }
        public string LOT_ATT28 { get; set; }
        public string LOT_ATT29 { get; set; }
        public string LOT_ATT30 { get; set; }
        public string LOT_ATT31 { get; set; }
        public string LOT_ATT32 { get; set; }
        public string LOT_ATT33 { get; set; }
        public string LOT_ATT34 { get; set; }
        public string LOT_ATT35 { get; set; }
        public string LOT_ATT36 { get; set; }
        public string LOT_ATT37 { get; set; }
        public string LOT_ATT38 { get; set; }
        public string LOT_ATT39 { get; set; }
        public string LOT_ATT40 { get; set; }
    }
}
