/*
 * Wraps a list of inventory-move pick details given to Init and maps each detail to its move
 * quantity. Init has to run before GetProcessData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess
{
    /// <summary>
    /// 查询匹配库存明细拣货单生成器
    /// </summary>
    public class DefaultGeneratePickProcess : IGeneratePickProcess
    {
        /// <summary>
        /// Null until Init is called.
        /// </summary>
        private IList<inv_move_pick_detail> picks;

        /// <summary>
        ///     查询匹配库存明细拣货单生成器
        /// </summary>
        /// <param name="picks">拣货单参与生成的明细</param>
        public void Init(IList<inv_move_pick_detail> picks)
        {
            this.picks = picks;
        }
        /// <summary>
        ///     获取处理过的拣货单集与参与生成的Movement数量
        /// </summary>
        /// <returns></returns>
        public Dictionary<inv_move_pick_detail, Decimal> GetProcessData()
        {
            // ToDictionary throws on a null list or a detail repeated under default equality, and
            // MOVE_QTY.Value throws when a quantity is null.
            return picks.ToDictionary(n => n, n => n.MOVE_QTY.Value);
        }
    }
}
