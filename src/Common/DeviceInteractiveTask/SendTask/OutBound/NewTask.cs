/*
 * Turns a newly created shipping order and its non-empty List<shipping_order_detail> into device
 * task data, with one detail per order line. The order info holds the order id, the external id
 * and the shipping port.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.SendTask.OutBound
{
    /// <summary>
    /// 出库交互任务管理类 - 创建
    /// </summary>
    public class NewTask : SendDeviceInteractiveTaskBase
    {
        public NewTask(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override bool IsValid<TMaster, TData>(TMaster master, TData data)
        {
            var shippingOrder = master as SCM.WMS7.Model.Models.shipping_order;
            var shippingOrderDetails = data as List<SCM.WMS7.Model.Models.shipping_order_detail>;

            return shippingOrder != default && shippingOrderDetails is { Count: > 0 };
        }

        protected override OrderInfo GetOrderInfo<TMaster>(TMaster master)
        {
            var shippingOrder = master as shipping_order;

            return new OrderInfo
            {
                OrderId = shippingOrder.SHIPPING_ORDER_ID,
                ExternalOrderId = shippingOrder.EXTERNAL_ORDER_ID,
                ShippingPortLoc = shippingOrder.SHIPPING_PORT_LOC
            };
        }

        protected override List<device_interactive_task_detail> GenerateDetails<TData>(TData data)
        {
            // Null LOC, LPN_ID and CASE_ID become empty strings, no target fields are set, and
            // LINE_ID fills both line ids. TASK_QTY is the open quantity. The ?? operator binds
            // more loosely than -, so the whole difference is computed first: 10 ordered, 3
            // allocated, 2 picked and 1 shipped gives 4. If any nullable operand is null, the
            // lifted subtraction is null and 0 is used.
            return (data as List<shipping_order_detail>)
                .Select(n => new SCM.WMS7.Model.Models.device_interactive_task_detail
                {
                    ORDER_ID = n.SHIPPING_ORDER_ID,
                    OWNER_ID = n.OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    SKU_NAME = n.SKU_NAME,
                    LOC = n.LOC ?? string.Empty,
                    LPN_ID = n.LPN_ID ?? string.Empty,
                    CASE_ID = n.CASE_ID ?? string.Empty,
                    TASK_QTY = n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY ?? 0,
                    DETAIL_LINE_ID = n.LINE_ID,
                    ORDER_LINE_ID = n.LINE_ID,
                }).ToList();
        }
    }
}
