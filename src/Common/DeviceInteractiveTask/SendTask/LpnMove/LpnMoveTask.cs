/*
 * Builds device tasks for LPN moves from ApiLpnMoveTaskDTO items. The master item supplies
 * ORDER_ID and, as the external ID, its LOC. Each list item becomes one detail from LOC to TO_LOC.
 * IsValid requires an ApiLpnMoveTaskDTO master and a non-empty list of the same type.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.DTO.Api.SolnoRen;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.LpnMove
{
    public class LpnMoveTask : SendDeviceInteractiveTaskBase
    {
        public LpnMoveTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var orderInfo = master as ApiLpnMoveTaskDTO;
            return new OrderInfo()
            {
                OrderId = orderInfo.ORDER_ID,
                ExternalOrderId = orderInfo.LOC
            };
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var orderInfo = master as ApiLpnMoveTaskDTO;
            var details = data as List<ApiLpnMoveTaskDTO>;
            return orderInfo != null && details != null && details.Count > 0;
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Every detail moves a quantity of 1, with its LPN and case IDs fixed to "N/A". The
            // item's ORDER_TYPE goes to DITD_UDF1, and DITD_UDF2 gets a fixed text label.
            return (data as List<ApiLpnMoveTaskDTO>).Select(n => new device_interactive_task_detail
            {
                ORDER_ID = n.ORDER_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_ID = n.SKU_ID,
                SKU_NAME = n.SKU_NAME,
                LOC = n.LOC,
                TO_LOC = n.TO_LOC,
                TASK_QTY = 1,
                EXECUTE_QTY = 0,
                LPN_ID = "N/A",
                TO_LPN_ID = "N/A",
                CASE_ID = "N/A",
                TO_CASE_ID = "N/A",
                DITD_UDF1 = n.ORDER_TYPE,
                DITD_UDF2 = "收货"
            }).ToList();
        }
    }
}
