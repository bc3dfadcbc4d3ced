/*
 * Per-Sku replenishment allocator. It can be reset, is set up with a sku_replenishment and
 * allocation rules, and is linked to the wave exceed allocate process. It allocates for one
 * distribute info and returns AllocateInvData.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{
    public interface IExceedAllocateSkuRep
    {
        void Reset();
        sku_replenishment SkuRep { get; }

        bool IsVaild { get; }

        /// <summary>
        /// The link to the owning wave process is set separately from Init.
        /// </summary>
        void SetWaveExceedAllocateProcess(IWaveExceedAllocateProcess exceedAllocateProcess);

        void Init(sku_replenishment skuRep,
            List<allocate_rule_detail> rules
        );

        List<AllocateInvData> Allocate(WaveOrderDistributeInfo distributeInfo);
    }
}
