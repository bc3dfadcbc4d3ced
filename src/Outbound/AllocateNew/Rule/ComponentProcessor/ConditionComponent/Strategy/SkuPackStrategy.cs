/*
 * Checks whether the line's pack defines any of the listed pack levels. With Any it is satisfied
 * when at least one level exists, and with None when no level exists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Web;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    public class SkuPackStrategy : IConditionStrategy
    {
        private AllocateInfo allocateInfo;
        private ISkuPackService skuPackService;

        private List<string> packLevels;
        private QueryMethod opt;

        public SkuPackStrategy(AllocateInfo allocateInfo, ISkuPackService skuPackService)
        {
            this.allocateInfo = allocateInfo;
            this.skuPackService = skuPackService;
        }

        public void Init(List<string> packLevels, QueryMethod opt = QueryMethod.Any)
        {
            this.packLevels = packLevels;
            this.opt = opt;
        }

        public bool IsSatisfy()
        {
            skuPackService.Init(allocateInfo.PackId);
            // Stops at the first level found; any operator other than Any or None always yields
            // false. Example: levels [CS, PL] with only CS defined make Any true and None false.
            foreach (var packLevel in packLevels) {
                if (skuPackService.GetPack(packLevel) != null) {
                    return opt == QueryMethod.Any;
                }
            }

            return opt == QueryMethod.None;
        }
    }
}
