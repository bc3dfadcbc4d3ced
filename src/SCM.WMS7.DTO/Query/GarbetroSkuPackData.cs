/*
 * Bundles a SKU's pack, shelf-life figures, gross weight and volume with the pack's detail lines,
 * which reuse PackDetailEditDTO.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class GarbetroSkuPackData
    {
        public string OWNER_ID { get; set; }
        public List<PackDetailEditDTO> PACK_DETAIL { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_NAME { get; set; }
        /// <summary>
        /// The three shelf-life fields are typed decimal?, decimal and int?, so only
        /// SHELF_LIFE_IN_DAYS always has a value.
        /// </summary>
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public decimal SHELF_LIFE_IN_DAYS { get; set; }
        public int? SHELF_LIFE_OT_DAYS { get; set; }
        public decimal SKU_GROSS_WGT { get; set; }
        public string SKU_ID { get; set; }
        public decimal SKU_VOLUME { get; set; }
    }
}
