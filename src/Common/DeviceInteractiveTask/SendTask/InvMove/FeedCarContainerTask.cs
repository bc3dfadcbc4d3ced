/*
 * Builds device tasks for material-car containers from MaterialsCarPositioningDTO requests. The
 * master's Barcode and Loc become the order ID and the external ID. Each list item becomes one
 * detail. IsValid requires a MaterialsCarPositioningDTO master and a non-empty list.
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
    public class FeedCarContainerTask : SendDeviceInteractiveTaskBase
    {
        public FeedCarContainerTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as MaterialsCarPositioningDTO;
            var details = data as List<MaterialsCarPositioningDTO>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var info = master as MaterialsCarPositioningDTO;
            return new OrderInfo()
            {
                OrderId = info.Barcode,
                ExternalOrderId = info.Loc
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<MaterialsCarPositioningDTO>).Select(n => {
                // k is set anew for each item, so every detail's DETAIL_LINE_ID is 1.
                Int32 k = 1;
                // The source is the item's Loc, while TO_LOC is set to its Barcode rather than to
                // a location field. The quantity is fixed at 1, and LPN and case IDs are empty on
                // the source side and "1" on the destination side.
                return new device_interactive_task_detail()
                {
                    ORDER_ID = n.Barcode,
                    OWNER_ID = n.WHID,
                    SKU_ID  = "",
                    SKU_NAME = "FeedCarContainer",
                    LOC = n.Loc,
                    LPN_ID = "",
                    CASE_ID = "",
                    TASK_QTY = 1,
                    EXECUTE_QTY = 0,
                    DETAIL_ID = n.IId,
                    DETAIL_LINE_ID = k,
                    TO_LOC = n.Barcode,
                    TO_LPN_ID = "1",
                    TO_CASE_ID = "1"
                };
            }).ToList();
        }
    }
}
