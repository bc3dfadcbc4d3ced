/*
 * One allocated pick: order, line, SKU, location and LPN; LineId and PickQty are not nullable and
 * default to zero.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class AllocatePickDTO
    {
        public decimal LineId { get; set; }
        public string Loc { get; set; }
        public string LpnId { get; set; }
        public decimal PickQty { get; set; }
        public string ShippingOrderId { get; set; }
        public string SkuId { get; set; }
    }
}
