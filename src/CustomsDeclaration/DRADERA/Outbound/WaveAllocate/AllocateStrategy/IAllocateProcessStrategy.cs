/*
 * Matches inventory to wave orders. Calculator takes vinventory rows and distribution infos.
 * CurrResult pairs each WaveOrderDistributeInfo with one AllocateProcessResult, since infos are
 * dictionary keys.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.DTO.Outbound.Wave;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.CustomsDeclaration.Dradera.Outbound.WaveAllocate.AllocateStrategy
{
    public interface IAllocateProcessStrategy
    {
        void Calculator(List<vinventory> invDatas, List<WaveOrderDistributeInfo> data);

        /// <summary>
        /// 当前订单所选订单与库存模型的配对信息
        /// </summary>
        Dictionary<WaveOrderDistributeInfo, AllocateProcessResult> CurrResult { get; }
    }
}
