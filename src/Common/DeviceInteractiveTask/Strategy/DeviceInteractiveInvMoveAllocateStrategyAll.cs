/*
 * Inventory-move allocation strategy. It turns inv_move_pick_detail rows into one group per row,
 * keyed by MOVE_ID, so every row is sent against its move master within a single multi-order
 * batch.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 出库分配-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveInvMoveAllocateStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveInvMoveAllocateStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // A null conversion result returns no groups. Rows whose MOVE_ID has no entry in the
            // masters are skipped later by SendTask.
            var list = data.ToList<inv_move_pick_detail>(",");
            if (list == null)
                return new List<Tuple<string, IList>>();

            // 逐一完成记录
            return list.Select(n => new Tuple<string, IList>(n.MOVE_ID, new List<inv_move_pick_detail> { n })).ToList();
        }
    }
}
