/*
 * Accepts only a location with no original inventory and no unconfirmed replenishment quantity. It
 * applies to every request, whatever the item or lot.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：空货位
    /// </summary>
    public class EmptyLocConstraint : SuggectLocConstraintBase
    {
        public EmptyLocConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "EmptyLoc";
        }
        public override bool IsValid()
        {

            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // Either amount above zero fails. Negative values count the same as zero and pass.
            if (locInvInfo.InvOriginalQty > 0 || locInvInfo.LOC_REP_UNCONFIRM_QTY > 0)
            {
                this.SetInvaildMsg($"空货位：已有库存数量");
                return false;
            }
            return true;
        }
    }
}
