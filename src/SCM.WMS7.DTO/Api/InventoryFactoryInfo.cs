/*
 * Nullable inventory and available quantities for one owner, one SKU and a pair of lot attributes.
 */
namespace SCM.WMS7.DTO.Api
{
    public class InventoryFactoryInfo
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
