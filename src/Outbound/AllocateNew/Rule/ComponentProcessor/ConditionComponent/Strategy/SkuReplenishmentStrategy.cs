/*
 * Checks whether the SKU, for its owner, has an active replenishment setting whose target location
 * usage is among the listed usages. Any wants such a setting to exist and None wants none. Init
 * must set the usages and operator first.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx.Builder;
using Quantum.Web;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    public class SkuReplenishmentStrategy : IConditionStrategy
    {
        private AllocateInfo allocateInfo;
        private CacheOwnerInfo ownerInfo;

        private List<string> locUsages;
        private QueryMethod opt;

        public SkuReplenishmentStrategy(AllocateInfo allocateInfo, CacheOwnerInfo ownerInfo)
        {
            this.allocateInfo = allocateInfo;
            this.ownerInfo = ownerInfo;
        }

        public void Init(List<string> locUsages, QueryMethod opt = QueryMethod.Any)
        {
            this.locUsages = locUsages;
            this.opt = opt;
        }

        public bool IsSatisfy()
        {
            var replenishments = ownerInfo.GetSkuReplenishment(allocateInfo.SkuOwnerId, allocateInfo.SkuId);
            // Settings whose IS_ACTIVE is not exactly "Y" are skipped. The first match decides the
            // result, and an operator other than Any or None always yields false.
            foreach (var replenishment in replenishments) {
                if (replenishment.IS_ACTIVE != "Y") {
                    continue;
                }

                if (locUsages.Contains(replenishment.TO_LOC_USAGE)) {
                    return opt == QueryMethod.Any;
                }
            }

            return opt == QueryMethod.None;
        }
    }
}
