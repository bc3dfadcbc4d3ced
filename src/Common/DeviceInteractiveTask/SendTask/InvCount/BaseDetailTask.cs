/*
 * Serves as the shared base for inventory-count device tasks, turning an inv_count header and its
 * inv_count_detail lines into one device task detail per line. IsValid requires an inv_count
 * master and a non-empty detail list, and subclasses call it before adding their own checks on
 * detail type. The count ID fills both order identifiers, and each line number fills both line-ID
 * fields. The LPN task hooks give every generated task the WmsToLoc type.
 */
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.FrameWorkCore;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvCount
{
    public abstract class BaseDetailTask : SendDeviceInteractiveTaskBase
    {
        public BaseDetailTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as inv_count;
            var details = data as List<inv_count_detail>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var orderInfo = master as inv_count;
            return new OrderInfo
            {
                OrderId = orderInfo.INVCOUNT_ID,
                ExternalOrderId = orderInfo.INVCOUNT_ID,
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // The destination is the port location that GetOutboundPortLoc returns for the line's
            // LOC, or LOC itself when that is null. Missing LPN and case IDs become
            // DataNull.TheNull on both the source and destination sides. TASK_QTY is
            // ORIGINAL_INV_QTY, with null read as 0.
            return (data as List<inv_count_detail>).Select(n => new device_interactive_task_detail()
            {
                ORDER_ID = n.INVCOUNT_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC,
                LPN_ID = n.LPN_ID ?? DataNull.TheNull,
                CASE_ID = n.CASE_ID ?? DataNull.TheNull,
                TO_LOC = GetOutboundPortLoc(n.LOC) ?? n.LOC,
                TO_LPN_ID = n.LPN_ID ?? DataNull.TheNull,
                TO_CASE_ID = n.CASE_ID ?? DataNull.TheNull,
                TASK_QTY = n.ORIGINAL_INV_QTY.GetValueOrDefault(),
                DETAIL_LINE_ID = n.LINE_ID,
                ORDER_LINE_ID = n.LINE_ID
            }).ToList();
        }

        /// <summary>
        /// Returns true so that the type from GetLpnTaskType applies to this base and to every
        /// subclass.
        /// </summary>
        protected override bool HasLpnTaskType()
        {
            return true;
        }

        protected override DeviceDetailTaskType GetLpnTaskType()
        {
            return DeviceDetailTaskType.WmsToLoc;
        }
    }
}
