/*
 * Replenishment-create strategy that sends everything in one batch. Each replenishment row becomes
 * a single-row group keyed by REPLENISHMENT_ID, so the masters must be keyed by replenishment id
 * for rows to be sent.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 补货创建-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveReplenishmentCreateStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveReplenishmentCreateStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // An empty group list on a null conversion means SendTask sends nothing but still
            // completes the multi-order run.
            var list = data.ToList<replenishment>(",");
            if (list == null)
                return new List<Tuple<string, IList>>();

            // 逐一完成记录
            return list.Select(n => new Tuple<string, IList>(n.REPLENISHMENT_ID, new List<replenishment> { n })).ToList();
        }
    }
}
