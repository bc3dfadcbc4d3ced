/*
 * Accepts only a location that already holds original inventory, so that goods are merged into a
 * location with existing stock.
 */
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 合并到货位
    /// </summary> 
    public class MergeLocConstraint: SuggectLocConstraintBase
    {
        public MergeLocConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "MergeLoc";
        }
        public override bool IsValid()
        {
            // Only exactly zero fails; any other InvOriginalQty, including a negative one, passes.
            if (locInvVaildition.LocInvInfo.InvOriginalQty == 0)
            {
                this.SetInvaildMsg($"合并到未满货位：货位库存数量为0");
                return false;
            }
            return true;
        }
    }
}
