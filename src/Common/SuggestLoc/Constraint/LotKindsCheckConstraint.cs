/*
 * Limits the total number of key lots at the location. It sums the key-lot counts over every item
 * in LocSkuVaild and compares the total with the location's MAX_LOT_KINDS_QTY. It runs only for
 * requests with a KeyLot and locations with a positive limit.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLoc.Constraint
{
    /// <summary>
    /// 验证：批次种类限制
    /// </summary>
    public class LotKindsCheckConstraint : SuggectLocConstraintBase
    {

        public LotKindsCheckConstraint(ILocInvVailditionProvide locInvVaildition, SuggestLocRequestDTO request) : base(locInvVaildition, request)
        {
            this._nowConstraintName = "LotKindsCheck";
        }
        /// <summary>
        /// 是否可验证
        /// </summary>
        /// <returns></returns>
        private Boolean IsCanValidRequest()
        {
            return !String.IsNullOrEmpty(request.KeyLot);
        }
        public override bool IsValid()
        {
            if (!this.IsCanValidRequest())
            {
                return true;
            }
            var loc = this.locInvVaildition.Loc;
            if (loc.MAX_LOT_KINDS_QTY.GetValueOrDefault() <= 0) return true;

            var locInvInfo = this.locInvVaildition.LocInvInfo;
            // With no map, no lots are counted, so the check passes.
            if (locInvInfo.LocSkuVaild == null) return true;

            // An item with null KeyLots adds 0. Example: item A with 2 lots and item B with 1 lot
            // give 3, so a limit of 2 fails and a limit of 3 passes.
            var currentLotCount = locInvInfo.LocSkuVaild.Sum(n => n.Value.KeyLots == null ? 0 : n.Value.KeyLots.Count);

            if (currentLotCount > loc.MAX_LOT_KINDS_QTY.Value)
            {
                this.SetInvaildMsg($"货位货品种类限制，货位限制批次种类数：{loc.MAX_LOT_KINDS_QTY}，当前种类数{currentLotCount}");
                return false;
            }
            return true;
        }
    }
}
