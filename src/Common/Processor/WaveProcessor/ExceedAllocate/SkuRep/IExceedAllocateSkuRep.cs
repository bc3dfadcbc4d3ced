/*
 * Handles one SKU replenishment definition within over-allocation: Init takes the
 * sku_replenishment and the allocate rule details, SetWaveExceedAllocateProcess links the
 * wave-level process, and Allocate returns allocate data for one distribution info; Reset takes no
 * arguments.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate.SkuRep
{
    public interface IExceedAllocateSkuRep
    {
        /// <summary>
        /// 重置
        /// </summary>
        void Reset();

        /// <summary>
        /// Read-only here; Init is the only member that takes an sku_replenishment.
        /// </summary>
        sku_replenishment SkuRep { get; }

        /// <summary>
        /// 当前数据是否有效
        /// </summary>
        bool IsVaild { get; }

        /// <summary>
        /// 设置超量分配处理数据
        /// </summary>
        void SetWaveExceedAllocateProcess(IWaveExceedAllocateProcess exceedAllocateProcess);

        /// <summary>
        /// 初始化
        /// </summary>
        void Init(sku_replenishment skuRep, List<allocate_rule_detail> rules);

        /// <summary>
        /// 分配库存
        /// </summary>
        List<AllocateInvData> Allocate(WaveOrderDistributeInfo distributeInfo);
    }
}
