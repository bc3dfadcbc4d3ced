/*
 * Holds one order detail line: SKU ID and name, PackId, EaUomId, ASDUdf10, and nullable order
 * quantity and gross weight.
 */
namespace SCM.WMS7.DTO.Shipping.ShippingPack
{
    public class AppointmetOrderDetail
    {
        public string ASDUdf10 { get; set; }
        public string EaUomId { get; set; }
        public decimal? GrossWgt { get; set; }
        public decimal? OrderQty { get; set; }
        public string PackId { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
    }
}
