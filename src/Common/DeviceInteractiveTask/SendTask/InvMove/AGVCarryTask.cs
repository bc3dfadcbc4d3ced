/*
 * Turns AGV carry requests into device task details. The master AGVCarryDTO supplies the order
 * info, and each AGVCarryDTO in the list becomes one detail moving from AGVstart to AGVend.
 * IsValid requires an AGVCarryDTO master and a non-empty list of them.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InvMove
{
    public class AGVCarryTask : SendDeviceInteractiveTaskBase
    {
        public AGVCarryTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as AGVCarryDTO;
            var details = data as List<AGVCarryDTO>;
            return orderInfo != null && details != null && details.Count > 0;
        }
        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            return (data as List<AGVCarryDTO>).Select(x => {
                // k is recreated for each item, so every detail gets DETAIL_LINE_ID 1.
                Int32 k = 1;
                // Each detail gets a fresh GUID as DETAIL_ID. A null or empty LpnId becomes "1" in
                // both LPN fields, and SKU, case and quantity fields are fixed to empty or zero.
                return new device_interactive_task_detail()
                {
                    ORDER_ID = x.TaskId,
                    OWNER_ID = x.WhId,
                    SKU_ID = "",
                    SKU_NAME = "",
                    LOC = x.AGVstart,
                    TO_LOC = x.AGVend,
                    CASE_ID = "",
                    TASK_QTY = 0,
                    EXECUTE_QTY = 0,
                    DETAIL_ID = Guid.NewGuid().ToString(),
                    LPN_ID = string.IsNullOrEmpty(x.LpnId) ? "1" : x.LpnId,
                    DETAIL_LINE_ID = k,
                    TO_LPN_ID = string.IsNullOrEmpty(x.LpnId) ? "1" : x.LpnId,
                    TO_CASE_ID = "1"
                };
            }).ToList();
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var info = master as AGVCarryDTO;
            // The start location also serves as the external order ID.
            return new OrderInfo()
            {
                OrderId = info.TaskId,
                ExternalOrderId = info.AGVstart
            };
        }
    }
}
