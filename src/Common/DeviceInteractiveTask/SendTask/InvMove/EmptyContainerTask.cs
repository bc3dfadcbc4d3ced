/*
 * Builds device tasks that move an empty container from EmptyContainerDTO requests. The master's
 * BarCode becomes the order ID and its StarLoc the external ID. Each list item becomes one detail
 * from StarLoc to EndLoc. IsValid requires an EmptyContainerDTO master and a non-empty list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;

using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query; 
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvMove
{
    public class EmptyContainerTask : SendDeviceInteractiveTaskBase
    {
        public EmptyContainerTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as EmptyContainerDTO;
            var details = data as List<EmptyContainerDTO>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var info = master as EmptyContainerDTO;
            return new OrderInfo()
            {
                OrderId = info.BarCode,
                ExternalOrderId = info.StarLoc
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<EmptyContainerDTO>).Select(x => {
                // k is declared inside the lambda, so every detail has DETAIL_LINE_ID 1.
                Int32 k = 1;
                // ZoneId goes into LPN_ID and the detail ID comes from the request's IId. The
                // quantity is fixed at 1, with nothing executed yet.
                return new device_interactive_task_detail()
                {
                    ORDER_ID = x.BarCode,
                    OWNER_ID = x.WHID,
                    SKU_ID = "",
                    SKU_NAME = "EmptyContainer",
                    LOC = x.StarLoc,
                    LPN_ID = x.ZoneId,
                    CASE_ID = "",
                    TASK_QTY = 1,
                    EXECUTE_QTY = 0,
                    DETAIL_ID = x.IId,
                    DETAIL_LINE_ID = k,
                    TO_LOC = x.EndLoc,
                    TO_LPN_ID= "1",
                    TO_CASE_ID = "1"
                };
            }).ToList();
        }
    }
}
