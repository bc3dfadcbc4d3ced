/*
 * Fails when the location's current inventory quantity is above its MAX_QTY. A null or
 * non-positive MAX_QTY turns the check off for every request.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：货位数量上限
    /// </summary>
    public class QtyCheckConstraint : SuggectLocConstraintBase
    {
        public QtyCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "QtyCheck";
        }
        public override bool IsValid()
        {
            var loc = locInvVaildition.Loc;
            if (loc.MAX_QTY.GetValueOrDefault() <= 0) return true;

            var locInvInfo = locInvVaildition.LocInvInfo;
            // The test is strictly greater: with MAX_QTY 50, an InvQty of 50 passes and 51 fails.
            if (locInvInfo.InvQty > loc.MAX_QTY.Value)
            {
                this.SetInvaildMsg($"货位数量限制,货位限制数量:{loc.MAX_QTY}，当前数量：{locInvInfo.InvQty}");
                return false;
            }
            return true;
        }
    }
}
