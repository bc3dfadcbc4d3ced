/*
 * Handles the whole-case side of over-allocation replenishment. It accepts only settings that
 * replenish a case or case/piece pick location and reports the case level as its package level. It
 * also rejects a rule that splits details by case when the setting's level is the whole level.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{
    public class ExceedAllocateWholeCaseSkuRep : ExceedAllocateSkuRepBase
    {
        public ExceedAllocateWholeCaseSkuRep(ISkuPackService skuPackService) : base(skuPackService) { }

        /// <summary>
        /// The case level's ordinal as a digit string, the same form in which REPLENISHMEN_LEVEL is
        /// compared with the whole level below.
        /// </summary>
        protected override string ExceedPackageLevel => SkuReplenishmenLevel.CaseLevel.Ordinal().ToDigit();

        protected override bool IsValidSkuRep(sku_replenishment skuRep)
        {
            return skuRep.TO_LOC_USAGE.IsIn(SkuReplenishmentToLocUsage.CasePieceLoc, SkuReplenishmentToLocUsage.CaseLoc);
        }

        protected override void Validation()
        {
            CheckWholeFlag();
        }

        /// <summary>
        /// 分配明细必须按箱拆分
        /// </summary>
        private void CheckWholeFlag()
        {
            if (Rule.IS_SPLIT_DETAIL_BY_CASE == ConstYesOrNo.Yes && this.SkuRep.REPLENISHMEN_LEVEL == SkuReplenishmenLevel.WholeLevel.Ordinal().ToDigit())
            {
                throw new BusinessException(string.Format(C.R("补货设置[{0}]行号[{1}]至货位是箱拣货位,分配规则行号[{2}]不能设置按箱拆分明细") ,
                    SkuRep.SKU_ID, SkuRep.LINE_ID, Rule.LINE_ID));
            }
        }
    }
}
