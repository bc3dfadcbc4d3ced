/*
 * Four string filters, two lot attributes plus SKU id and property, for a batch lot count.
 */
namespace SCM.WMS7.DTO.Query
{
    public class BatchInvLotCountQueryDTO
    {
        public string lotAttr01 { get; set; }
        public string lotAttr02 { get; set; }
        public string skuId { get; set; }
        public string skuProperty { get; set; }
    }
}
