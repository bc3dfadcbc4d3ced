/*
 * Builds device task data for a carry move from a DeviceTaskDTO master and its non-empty
 * List<DeviceTaskDetailDTO>. The order info holds the order id, the external id and the putaway
 * port location, and each DTO line becomes one task detail.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    /// <summary>
    /// 出库交互任务管理类 - 搬运
    /// </summary>
    public class CarryTask : SendDeviceInteractiveTaskBase
    {
        public CarryTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var deviceTask = master as DeviceTaskDTO;
            var deviceTaskDetails = data as List<DeviceTaskDetailDTO>;

            return deviceTask != default && deviceTaskDetails is { Count: > 0 };
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var deviceTask = master as DeviceTaskDTO;

            return new OrderInfo
            {
                OrderId = deviceTask.ORDER_ID,
                ExternalOrderId = deviceTask.EXTERNAL_ORDER_ID,
                PutawayPortLoc = deviceTask.PUTAWAY_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var details = data as List<DeviceTaskDetailDTO>;

            // Null owner, SKU, name and order ids become empty strings, and a missing quantity
            // becomes 0. Both case ids are set to DataNull.TheNull. TO_LPN_ID falls back to the
            // source LPN, so a line with LPN_ID P1 and no target LPN is sent as a move from P1 to
            // P1.
            return details.Select(n => new SCM.WMS7.Model.Models.device_interactive_task_detail
            {
                OWNER_ID = n.OWNER_ID ?? string.Empty,
                SKU_ID = n.SKU_ID ?? string.Empty,
                SKU_NAME = n.SKU_NAME ?? string.Empty,
                ORDER_ID = n.ORDER_ID ?? string.Empty,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = DataNull.TheNull,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID ?? n.LPN_ID,
                TO_CASE_ID = DataNull.TheNull,
                TASK_QTY = n.TASK_QTY.GetValueOrDefault(),
            }).ToList();
        }
    }
}
