/*
 * Builds one device task detail from a shipping pick detail row. The order id comes from a
 * DeviceInteractiveTaskOptions master, and validation accepts any input.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.InBound
{
    public class PelrirelInvCountInboundTask : SendDeviceInteractiveTaskBase
    {
        public PelrirelInvCountInboundTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {

            return true;
        }



        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var m = master as DeviceInteractiveTaskOptions;


            // A master of any other type yields a null OrderId through ?. instead of throwing.
            return new OrderInfo
            {
                OrderId = m?.OrderId
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            var d = data as ShippingPickDetailQueryDTO;

            if (d == null)
            {
                // For a collection only the first row is used. An empty collection, or data of
                // another type, fails here.
                d = (data as IEnumerable<ShippingPickDetailQueryDTO>).First();
            }
            return new List<device_interactive_task_detail>
            {
                new device_interactive_task_detail
                {
                    // TASK_QTY takes SHIPPED_QTY, with null becoming 0. The two pick UDF values
                    // are carried into the detail's UDF fields, and CASE_ID is forced to empty.
                    OWNER_ID = d.OWNER_ID,
                    SKU_ID = d.SKU_ID,
                    SKU_NAME = d.SKU_NAME,
                    LOC = d.LOC,
                    LPN_ID = d.LPN_ID,
                    TO_LOC = d.TO_LOC,
                    TASK_QTY = d.SHIPPED_QTY.GetValueOrDefault(),
                    CASE_ID = "",
                    DITD_UDF1=d.PICK_UDF1,
                    DITD_UDF2=d.PICK_UDF2
                }
            };
        }
    }
}
