/*
 * Sends a device task that accepts any input, leaves the task header untouched and reports no
 * order info. Its data, either a single device_interactive_task_detail or a collection of them,
 * becomes exactly one new detail line.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class BackLocTask : SendDeviceInteractiveTaskBase
    {
        public BackLocTask(IWmsWorkContext unity) : base(unity)
        {
        }



        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            return true;
        }

        protected override void FillTask<TMaster>(TMaster master, device_interactive_task task)
        {
            var m = master as device_interactive_task;

            return;
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            // An empty OrderInfo means the task carries no order id or external order id.
            return new OrderInfo();
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = data as device_interactive_task_detail;

            // For a collection only the first element is copied and the rest are ignored. An empty
            // collection makes First throw, and data of any other type also fails here.
            if (d == null)
            {
                d = (data as IEnumerable<device_interactive_task_detail>).First();
            }
            return new List<device_interactive_task_detail>
            {
                new device_interactive_task_detail
                {
                    // Copies owner, sku, locations, lpn and quantity. CASE_ID is forced to an
                    // empty string, and the target lpn and target case are left unset.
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
