/*
 * Carries the result of an allocation run, pairing the wave's order distribution with the list of
 * inventory allocation rows.
 */
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Setting.AllocateRule;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 分配流程结果
    /// </summary>
    public class AllocateProcessResult
    {
        /// <summary>
        /// 波次订单分布信息
        /// </summary>
        public WaveOrderDistributeInfo WaveOrderDistributeInfo
        {
            get;

            set;
        }

        /// <summary>
        /// 库存分配结果
        /// </summary>
        public List<AllocateInvData> Results
        {
            get;

            set;
        }
    }
}
