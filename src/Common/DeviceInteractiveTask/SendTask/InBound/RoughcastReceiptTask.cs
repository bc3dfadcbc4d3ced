/*
 * Sends a device task that accepts any input and leaves the task header unchanged. The order id is
 * taken from a device_interactive_task master, and the first supplied detail becomes the only
 * detail line.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class RoughcastReceiptTask : SendDeviceInteractiveTaskBase
    {
        public RoughcastReceiptTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            return true;
        }

        /// <summary>
        /// Does nothing, so the new task keeps whatever header values the base gives it.
        /// </summary>
        protected override void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            var m = master as device_interactive_task;

            return;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            // The master is dereferenced without a check, so a master of any other type throws
            // instead of producing an empty OrderInfo.
            var m = master as device_interactive_task;

            return new OrderInfo
            {
                OrderId = m.ORDER_ID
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
                    // Copies the order id, owner, sku, locations, lpn and quantity. CASE_ID is
                    // forced to empty, and the target lpn and target case are left unset.
                    ORDER_ID = d.ORDER_ID,
                    OWNER_ID = d.OWNER_ID,
                    SKU_ID = d.SKU_ID,
                    SKU_NAME = d.SKU_NAME,
                    LOC = d.LOC,
                    LPN_ID = d.LPN_ID,
                    TO_LOC = d.TO_LOC,
                    TASK_QTY = d.TASK_QTY,
                    CASE_ID = ""
                }
            };
        }
    }
}
