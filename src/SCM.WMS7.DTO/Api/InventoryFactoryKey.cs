/*
 * Owner, SKU, SKU property and two lot attributes; with no Equals override, equality is by
 * reference.
 */
namespace SCM.WMS7.DTO.Api
{
    public class InventoryFactoryKey
    {
        public string LotAttr01 { get; set; }
        public string LotAttr02 { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public string SkuProperty { get; set; }
    }
}
