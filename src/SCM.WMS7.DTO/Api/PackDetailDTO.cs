/*
 * Holds a unit's dimensions, quantities and unit-of-measure fields as plain properties, with no
 * derived values. Nothing here computes VOLUME from LENGTH, WIDTH and HEIGHT, so keeping them
 * consistent is up to whoever sets them.
 */
namespace SCM.WMS7.DTO.Api
{
    /// <summary>The pack_detail row of a stock-up's unit (DefaultStockupPickGenerateDataProcess.BuildPackDetail extends it from pack_detail).</summary>
    public class PackDetailDTO
    {
        public decimal? HEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PALLET_HI { get; set; }
        public decimal? PALLET_TI { get; set; }
        /// <summary>
        /// QTY and UOM_RATE are non-nullable, so an unset value reads as 0. Decimal division by an
        /// unset UOM_RATE therefore throws DivideByZeroException.
        /// </summary>
        public decimal QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TARE { get; set; }
        public string UOM { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_RANK { get; set; }
        public decimal UOM_RATE { get; set; }
        public string UPDATED_BY { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
