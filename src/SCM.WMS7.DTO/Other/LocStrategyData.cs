/*
 * Inputs for a location strategy: owner, SKU, key lot, order, current location, LPN and case, and
 * a nullable quantity.
 */
namespace SCM.WMS7.DTO.Other
{
    public class LocStrategyData
    {
        public string CaseId { get; set; }
        public string KeyLot { get; set; }
        public string Loc { get; set; }
        public string LpnId { get; set; }
        public string OrderId { get; set; }
        public string OwnerId { get; set; }
        public decimal? Qty { get; set; }
        public string SkuId { get; set; }
    }
}
