/*
 * Carries one received line for distribution: receipt, LPN, SKU, received quantity and its lot
 * attributes.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Api
{
    public class DistributeOnlyDetailDTO
    {
        public LotAttributeDTO LotInfo { get; set; }
        public string LpnId { get; set; }
        public string ReceiptId { get; set; }
        public decimal ReceivedQty { get; set; }
        public string SkuId { get; set; }
    }
}
