/*
 * Default splitting strategy: all distribute rows form one group, and every history with its full
 * quantity is offered to that group.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    /// <summary>
    /// 默认拆方策略
    /// </summary>
    public class DistributeOnlyStrategyDefault : DistributeOnlyStrategyAbstract
    {
        protected override IEnumerable<List<DistributeDetailQueryDTO>> GetDistributeGroup()
        {
            return new List<List<DistributeDetailQueryDTO>> { Distributes };
        }

        protected override Dictionary<receipt_detail_history, decimal> MatchHistories(List<DistributeDetailQueryDTO> distributes)
        {
            // Copies into a new dictionary, so changes the caller makes to the result do not touch
            // the Histories map.
            return Histories.ToDictionary(n => n.Key, n => n.Value);
        }
    }
}
