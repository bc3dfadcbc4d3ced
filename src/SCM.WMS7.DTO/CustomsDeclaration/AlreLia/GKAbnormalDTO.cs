/*
 * Records one abnormal item: SKU, serial number, an optional quantity and a reason.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class GKAbnormalDTO
    {
        public decimal? Qty { get; set; }
        public string Reason { get; set; }
        public string SerialNo { get; set; }
        public string SkuId { get; set; }
    }
}
