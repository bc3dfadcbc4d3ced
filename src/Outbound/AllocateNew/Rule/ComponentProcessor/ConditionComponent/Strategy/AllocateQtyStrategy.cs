/*
 * Tests whether the order line's allocatable quantity compares to a multiple of a pack level's
 * quantity under a chosen operator, which defaults to greater-than-or-equal. Init must run before
 * IsSatisfy to set the level, ratio and operator.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Web;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Strategy
{
    public class AllocateQtyStrategy : IConditionStrategy
    {
        private AllocateInfo allocateInfo;
        private ISkuPackService skuPackService;

        private string packLevel;
        private decimal packQtyRatio;
        private QueryMethod opt;

        public AllocateQtyStrategy(AllocateInfo allocateInfo, ISkuPackService skuPackService)
        {
            this.allocateInfo = allocateInfo;
            this.skuPackService = skuPackService;
        }

        public void Init(string packLevel, decimal packQtyRatio, QueryMethod opt = QueryMethod.GreaterThanOrEqual)
        {
            this.packLevel = packLevel;
            this.packQtyRatio = packQtyRatio;
            this.opt = opt;
        }

        public bool IsSatisfy()
        {
            var allocateQty = allocateInfo.CanAllocateQty;
            // The pack service is pointed at the line's pack before any pack level is read from
            // it.
            skuPackService.Init(allocateInfo.PackId);
            var pack = skuPackService.GetPack(packLevel, true);
            // When the pack has no such level, the condition fails whatever the operator.
            if (pack == null) {
                return false;
            }

            // Example: PACK_QTY 12 and ratio 0.5 give 6, so an allocatable quantity of 8 passes
            // with the default operator.
            return opt.Compare(allocateQty, pack.PACK_QTY.Value * packQtyRatio);
        }
    }
}
