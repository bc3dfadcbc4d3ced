/*
 * Builds device tasks from either of two input shapes: an inv_count with inv_count_detail lines,
 * or a DeviceInteractiveTaskDTO with DeviceTaskDetailDTO lines. Each override tests the
 * inventory-count shape first and falls back to the DTO shape. IsValid accepts either pair when
 * its list is non-empty. GetOrderInfo and GenerateDetails each choose their branch from their own
 * argument alone.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvCount
{
    public class GrantTask : SendDeviceInteractiveTaskBase
    {
        public GrantTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as inv_count;
            var details = data as List<inv_count_detail>;
            // The inventory-count pair wins; the DTO pair is checked only when this one fails.
            var isOk = orderInfo != null && details != null && details.Count > 0;
            if (isOk)
            {
                return isOk;
            }

            var orderInfo2 = master as DeviceInteractiveTaskDTO;
            var details2 = data as List<DeviceTaskDetailDTO>;
            return orderInfo2 != null && details2 != null && details2.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            if (master is inv_count)
            {
                var orderInfo = master as inv_count;
                // Sets ShippingPortLoc only in this branch, taking it from INV_COUNT_UDF10.
                return new OrderInfo
                {
                    OrderId = orderInfo.INVCOUNT_ID,
                    ExternalOrderId = orderInfo.INVCOUNT_ID,
                    ShippingPortLoc = orderInfo.INV_COUNT_UDF10,
                };
            }

            // Treats any master that is not an inv_count as a DeviceInteractiveTaskDTO, whose
            // ORDER_ID fills both order identifiers.
            var taskInfo = master as DeviceInteractiveTaskDTO;
            return new OrderInfo
            {
                OrderId = taskInfo.ORDER_ID,
                ExternalOrderId = taskInfo.ORDER_ID,
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            if (data is List<inv_count_detail>)
            {
                var detailInfo = data as List<inv_count_detail>;
                return detailInfo.Select(n => new device_interactive_task_detail()
                {
                    ORDER_ID = n.INVCOUNT_ID,
                    OWNER_ID = n.OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    SKU_NAME = n.SKU_NAME,
                    LOC = n.LOC,
                    LPN_ID = string.IsNullOrEmpty(n.LPN_ID) ? "" : n.LPN_ID,
                    CASE_ID = string.IsNullOrEmpty(n.CASE_ID) ? "" : n.CASE_ID,
                    TASK_QTY = n.COUNT_QTY.GetValueOrDefault(),
                    DETAIL_ID = n.INVCOUNT_ID + n.LINE_ID.ToString(),
                    DETAIL_LINE_ID = n.LINE_ID,
                    ORDER_LINE_ID = n.LINE_ID,
                    TO_LOC = n.IC_DUDF10
                }).ToList();
            }

            if (data is List<DeviceTaskDetailDTO>)
            {
                // Maps DTO lines through AutoMapperTool instead of setting fields by hand.
                return AutoMapperTool.Map<List<DeviceTaskDetailDTO>, List<device_interactive_task_detail>>(data as List<DeviceTaskDetailDTO>);
            }

            // Any other list type yields null.
            return null;
        }
    }
}
