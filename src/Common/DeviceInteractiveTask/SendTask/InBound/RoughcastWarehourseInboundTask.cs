/*
 * Sends a device task that accepts any input and reports empty order info. When the master is a
 * device_interactive_task, its shipping port location, device type and shipping port type are
 * copied onto the new task. The first supplied detail becomes the only detail line.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class RoughcastWarehourseInboundTask : SendDeviceInteractiveTaskBase
    {
        public RoughcastWarehourseInboundTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            return true;
        }

        protected override void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            var m = master as device_interactive_task;
            // A master of any other type leaves the task as the base built it, with no error.
            if (m == null)
            {
                return;
            }

            task.SHIPPING_PORT_LOC = m.SHIPPING_PORT_LOC;
            task.DEVICE_TYPE = m.DEVICE_TYPE;
            task.SHIPPING_PORT_TYPE = m.SHIPPING_PORT_TYPE;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            // No order id is reported here; the order id travels only on the detail's ORDER_ID.
            return new OrderInfo
            {
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = data as device_interactive_task_detail;

            if (d == null)
            {
                // For a collection only the first detail is used. An empty collection, or data of
                // another type, fails here.
                d = (data as IEnumerable<device_interactive_task_detail>).First();
            }
            return new List<device_interactive_task_detail>
            {
                new device_interactive_task_detail
                {
                    // CASE_ID is forced to empty, and the target lpn and target case stay unset.
                    OWNER_ID = d.OWNER_ID,
                    SKU_ID = d.SKU_ID,
                    SKU_NAME = d.SKU_NAME,
                    LOC = d.LOC,
                    LPN_ID = d.LPN_ID,
                    TO_LOC = d.TO_LOC,
                     TASK_QTY = d.TASK_QTY,
                    CASE_ID = "",
                    ORDER_ID=d.ORDER_ID
                }
            };
        }


    }
}
