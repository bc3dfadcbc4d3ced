/*
 * Turns a DeviceTaskDTO and its DeviceTaskDetailDTO lines into one device task detail per line,
 * copying the source and destination location, LPN and case fields as given. IsValid requires both
 * types and a non-empty list.
 */
using Quantum.Framework;

using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvMove
{
    public class MoveTask : SendDeviceInteractiveTaskBase
    {
        public MoveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as DeviceTaskDTO;
            var details = data as List<DeviceTaskDetailDTO>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var info = master as DeviceTaskDTO;
            return new OrderInfo()
            {
                OrderId = info.ORDER_ID,
                ExternalOrderId = info.EXTERNAL_ORDER_ID
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Only owner, SKU ID and SKU name have null replaced by empty strings. Locations, LPN
            // and case IDs pass through unchanged, and a null TASK_QTY becomes 0. Order and detail
            // IDs are not set here.
            return (data as List<DeviceTaskDetailDTO>).Select(n => new device_interactive_task_detail()
            {
                OWNER_ID = n.OWNER_ID ?? string.Empty,
                SKU_ID = n.SKU_ID ?? string.Empty,
                SKU_NAME = n.SKU_NAME ?? string.Empty,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID,
                CASE_ID = n.CASE_ID,
                TO_LOC = n.TO_LOC,
                TO_LPN_ID = n.TO_LPN_ID,
                TO_CASE_ID = n.TO_CASE_ID,
                TASK_QTY = n.TASK_QTY.GetValueOrDefault()
            }).ToList();
        }
    }
}
