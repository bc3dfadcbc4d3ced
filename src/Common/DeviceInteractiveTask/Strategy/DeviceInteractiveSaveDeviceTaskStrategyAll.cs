/*
 * All-at-once strategy over device_interactive_task_detail rows. It groups rows by ORDER_ID so
 * each order's rows are sent together, but the run stays one multi-order batch because the
 * all-at-once base never resets between groups.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 缺货处理-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveSaveDeviceTaskStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveSaveDeviceTaskStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            var list = data.ToList<device_interactive_task_detail>(",");

            // Example: rows with ORDER_ID X, Y, X give group X with two rows and group Y with one
            // row.
            var groupedData = list.GroupBy(n => n.ORDER_ID)
                .Select(s => new Tuple<string, IList>(s.Key, s.ToList())).ToList();
            return groupedData;
        }
    }
}
