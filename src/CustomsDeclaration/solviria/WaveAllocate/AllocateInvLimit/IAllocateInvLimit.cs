using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateInvLimit
{
    /// <summary>
    /// 最可分量库存
    /// </summary>
    public interface IAllocateInvLimit
    {
        /// <param name="skuId"></param>
        /// <param name="inv"></param>
        /// <param name="data"></param>
        /// <returns>按优先顺序排列。</returns>
        List<WaveOrderDistributeInfo> GetLimitDatas(string skuId, vinventory inv, List<WaveOrderDistributeInfo> data);
    }
}
