/*
 * Resends an already stored device_interactive_task and its detail rows, adding no validation or
 * mapping of its own.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Business;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    public class RoughcastOutBoundTask : SendDeviceInteractiveTaskBase
    {
        public RoughcastOutBoundTask(IWmsWorkContext unity) : base(unity)
        {
        }

        #region 重写

        /// <summary>
        /// Accepts any input; no type or emptiness check is made.
        /// </summary>
        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            return true;
        }

        /// <summary>
        /// Expects the stored task, and copies its order id, external order id and shipping port.
        /// </summary>
        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var result = master as device_interactive_task;
            return new OrderInfo()
            {
                OrderId = result.ORDER_ID,
                ExternalOrderId = result.EXTERNAL_ORDER_ID,
                ShippingPortLoc = result.SHIPPING_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // The given list is returned as it is, so its rows are passed on unmodified.
            return data as List<device_interactive_task_detail>;
        }

        #endregion 重写
    }
}
