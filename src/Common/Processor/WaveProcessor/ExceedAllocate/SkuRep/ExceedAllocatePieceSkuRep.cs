/*
 * Supplies the piece-level variant of the exceed-allocation stock-up rule. It accepts only
 * replenishment rules whose target location usage is CasePieceLoc or PieceLoc, and it matches
 * allocation rule details at the Pick package level.
 */
using Quantum.ERP.Common.Extension;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{
    /// <summary>
    /// 件配商品(搬/件)
    /// </summary>
    public class ExceedAllocatePieceSkuRep : ExceedAllocateSkuRepBase
    {

        public ExceedAllocatePieceSkuRep(ISkuPackService skuPackService) : base(skuPackService)
        {

        }

        /// <summary>
        /// 超量分配级别(搬/件)
        /// </summary>
        protected override string ExceedPackageLevel => SkuReplenishmenLevel.Pick.Ordinal().ToDigit();


        /// <summary>
        /// The base class calls this before storing a rule in Init, and again for each candidate
        /// detail, so a rule rejected here leaves the instance empty.
        /// </summary>
        protected override bool IsValidSkuRep(sku_replenishment skuRep)
        {
            //只验证件配岁和件配拣货位备货规则
            return skuRep.TO_LOC_USAGE.IsIn(new string[] { "CasePieceLoc", "PieceLoc" });
        }

        protected override void Validation()
        {
            //没有什么特别要验证的
        }



    }
}
