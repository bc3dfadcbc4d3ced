/*
 * Caps a putaway quantity by the room left on a pallet: the SKU rule's PALLET_QTY minus what the
 * location already holds of the requested SKU. It is one link in the limit-quantity chain that the
 * base class walks.
 */
using SCM.WMS7.DTO.Api;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SuggestLoc.LimitQtyConstraint
{
    public class CountCheckLimitQtyConstraint : SuggectLocLimitQtyConstraintBase
    {
        public CountCheckLimitQtyConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
        }

        protected override decimal GetLimitQty(SuggestLocRequestDTO request)
        {
            // No positive PALLET_QTY means no cap, so the full request quantity passes. Otherwise
            // 100 allowed with 30 on hand gives 70, and 120 on hand gives 0, which the base turns
            // into the invalid message.
            if (locInvVaildition.SkuRule.PALLET_QTY.GetValueOrDefault() <= 0) return request.Qty;
            //  剩余数量 = 托盘限量 - 已经有的数量
            decimal leftQty = locInvVaildition.SkuRule.PALLET_QTY.Value;
            decimal currentQty = locInvVaildition.LocInvInfo.LocSkuVaild==null?0:locInvVaildition.LocInvInfo.LocSkuVaild[request.SkuKey].InvQty;
            if (leftQty > currentQty)
            {
                return leftQty - currentQty;
            }
            return 0;
        }

        protected override void SetLimitInValidMsg()
        {
            SetInvaildMsg($"货品限制数量{locInvVaildition.SkuRule.PALLET_QTY.GetValueOrDefault()},货位货品数量：{locInvVaildition.LocInvInfo.LocSkuVaild[request.SkuKey].InvQty}");
        }
    }
}
